/*
 * Tests for translated setting names and hints, and for the server-synced settings lock.
 * Translation tests write YAML files into the BepInEx folders and reload the language, checking
 * that a valid file overrides text and that a broken one is ignored as a whole. Network tests
 * start separate server and client peers on a loopback port, change SearchRange on the server, and
 * read each client's settings and chest list to see which range is in force. The admin test adds
 * an admin list in a temporary root directory and removes it afterwards.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace CraftFrom.Tests;

/// Translations of the settings and hints, and the server's synced settings under its lock.
public class SettingsTests
{
    [Fact]
    public void UserFileOverridesTheTextAndABrokenOneChangesNothing()
    {
        using var s = new Session();
        s.Run("know Wood", "chest c1 2 0 Wood 20", "place fire_pit fp 1 0");
        Assert.Contains("setting [General] Search range = 40: How far", s.Run("settings"));
        string file = Path.Combine(Paths.BepInExRootPath, "CraftFrom.English.yml");
        // The file overrides the name of one setting and two hints. The collect_all text keeps its
        // {count} placeholder.
        File.WriteAllText(file, "SearchRange_name: Chest reach\nfill_all: Top it up\ncollect_all: \"Take all {count}\"\n");
        s.Run("language English");
        Assert.Contains("setting [General] Chest reach = 40", s.Run("settings"));
        Assert.Contains("hover [Shift + E] Top it up", s.Run("hover fp"));
        // A duplicate key, or a lost {count}, rejects the whole file: the built-in text stays.
        foreach (string broken in new[] { "fill_all: A\nfill_all: B\n", "fill_all: A\ncollect_all: Take all\n" })
        {
            File.WriteAllText(file, broken);
            // Each broken file triggers a warning naming the file on reload. The hint reverts to
            // Fill all, so none of the file's other keys were applied either.
            Assert.Contains("[Warning:CraftFrom] Ignoring translation '" + file, s.Run("language English"));
            Assert.Contains("hover [Shift + E] Fill all", s.Run("hover fp"));
        }
        Assert.Contains("setting [General] Search range = 40", s.Run("settings"));
    }

    [Fact]
    public void KoreanTextFollowsTheGameLanguageAndAUserFileInTheTranslationsFolder()
    {
        using var s = new Session();
        try
        {
            Assert.Contains("setting [일반] 검색 범위 = 40: 재료를 찾을", s.Run("language Korean", "settings"));
            // The user file sits under the mod's config folder, in the translations directory, and
            // is named after the game language.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "zenritor.CraftFrom", "translations", "Korean.yml"), "SearchRange_name: 상자 거리\n");
            Assert.Contains("setting [일반] 상자 거리 = 40", s.Run("language Korean", "settings"));
            Assert.Contains("setting [General] Search range = 40", s.Run("language English", "settings"));
        }
        finally { Localization.instance.SetLanguage("English"); }
    }

    [Fact]
    public void ClientWaitingForTheServerSearchesNoChests()
    {
        // Port 0 lets the system pick a free port. The listener accepts connections but never
        // speaks the game protocol, so the client never receives the server's settings.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var s = new Session("--connect", "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            string shown = s.Run("chest c1 2 0 Wood 20", "chests", "settings");
            Assert.Contains("chests: (none)", shown);
            Assert.Contains("locked, waiting for the server", shown);
            // While waiting, the effective range is 0, so the chest 2 units away is not found. The
            // client's own 40 is shown alongside.
            Assert.Contains("Search range = 0 (own 40)", shown);
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public void ServerAdminIsNotExemptFromTheLock()
    {
        // An earlier session in this process left the exemption set.
        AccessTools.Field(AccessTools.TypeByName("ServerSync.ConfigSync"), "lockExempt").SetValue(null, true);
        using var s = new Session();
        Assert.Contains("settings English, locked, own values", s.Run("settings"));
    }

    [Fact]
    public void ClientFollowsTheServersRangeWhileLocked()
    {
        int port = NetworkTests.FreePort();
        using var server = new NetworkTests.Peer("--listen", port.ToString());
        server.Send("config \"1 - General\" SearchRange 5");
        server.Expect("SearchRange = 5");
        using var client = new NetworkTests.Peer("--connect", "127.0.0.1:" + port);
        client.Send("chest c1 10 0 Wood 20");
        // Under the lock, the server's 5 replaces the client's own 40, so a chest 10 units away is
        // out of reach.
        client.Expect("Search range = 5 (own 40)", "settings");
        Assert.Contains("chests: (none)", client.Expect("chests:", "chests"));
        server.Send("config \"1 - General\" SearchRange 20");
        client.Expect("Search range = 20 (own 40)", "settings");
        // Raising the server's range to 20 brings the chest at 10 into reach.
        Assert.Contains("chests: c1", client.Expect("chests:", "chests"));
        // Unlocked, the client's own value is in force again.
        server.Send("lock off");
        Assert.Contains("unlocked, synced from the server", client.Expect("Search range = 40:", "settings"));
    }

    [Fact]
    public void AnAdminClientKeepsItsOwnRangeUnderTheServersLock()
    {
        int port = NetworkTests.FreePort();
        string root = Path.Combine(Path.GetTempPath(), "craftfrom-admin-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The admin list names player ID 4242, which the admin peer uses below.
        File.WriteAllText(Path.Combine(root, "adminlist.txt"), "4242\n");
        try
        {
            using var server = new NetworkTests.Peer("--root", root, "--listen", port.ToString());
            server.Send("config \"1 - General\" SearchRange 5");
            server.Expect("SearchRange = 5");
            using var admin = new NetworkTests.Peer("--player", "4242", "--connect", "127.0.0.1:" + port);
            using var plain = new NetworkTests.Peer("--connect", "127.0.0.1:" + port);
            // Both clients set their own range to 30 and place a chest at 20, inside 30 but
            // outside the server's 5.
            foreach (var client in new[] { admin, plain }) client.Send("config \"1 - General\" SearchRange 30", "chest c1 20 0 Wood 5");
            // Only the admin client reports itself unlocked and keeps 30. The plain client stays
            // at the server's 5.
            Assert.Contains("unlocked, synced from the server", admin.Expect("Search range = 30:", "settings"));
            Assert.Contains("chests: c1", admin.Expect("chests:", "chests"));
            Assert.Contains("locked, synced from the server", plain.Expect("Search range = 5 (own 30)", "settings"));
        }
        finally { Directory.Delete(root, true); }
    }
}
