/*
 * Configures the plug-in when BepInEx loads it. Awake keeps the log source, binds each setting
 * from the config file and then applies every Harmony patch in this assembly. The settings sit in
 * static entries, one group for each reported event (server state, players, chat, kill feed, boss
 * kills) plus a list of exempt platform IDs. Each event group has an on switch, text templates, an
 * embed title and a webhook address. The tests change a Value after loading, and the next report
 * follows the new value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace VikingsWebHook;

/// <summary>
/// Binds the settings and applies the Harmony patches of every feature file.
/// </summary>
[BepInPlugin("VikingsWebHook", "VikingsWebHook", "1.0.6")]
public class VikingsWebHookPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds the plug-in's Logger from the first step of Awake, so it is still null before the
    /// plug-in has loaded.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// The tests also split entries by spaces or semicolons, and prefixes match in any case. For
    /// example, 76561198000000009 covers Steam_76561198000000009, and steam_42 covers 42, Steam_42
    /// and V_42. A non-numeric entry such as abc covers abc only, not V_abc.
    /// </summary>
    internal static ConfigEntry<string> CE_GlobalBypassSteamIDs;

    internal static ConfigEntry<bool> CE_Server_Enabled;
    internal static ConfigEntry<string> CE_Server_MessageOnline;
    internal static ConfigEntry<string> CE_Server_MessageOffline;
    internal static ConfigEntry<string> CE_Server_Title;
    internal static ConfigEntry<string> CE_Server_Url;

    internal static ConfigEntry<bool> CE_Players_Enabled;
    internal static ConfigEntry<string> CE_Players_MessageJoin;
    internal static ConfigEntry<string> CE_Players_MessageLeave;
    internal static ConfigEntry<string> CE_Players_Title;
    internal static ConfigEntry<string> CE_Players_Url;

    internal static ConfigEntry<bool> CE_Chat_Enabled;
    internal static ConfigEntry<string> CE_Chat_Message;
    internal static ConfigEntry<string> CE_Chat_Title;
    internal static ConfigEntry<string> CE_Chat_Url;

    internal static ConfigEntry<bool> CE_KillFeed_Enabled;
    internal static ConfigEntry<string> CE_KillFeed_Message;
    internal static ConfigEntry<string> CE_KillFeed_Title;
    internal static ConfigEntry<string> CE_KillFeed_Url;

    internal static ConfigEntry<bool> CE_BossKill_Enabled;
    internal static ConfigEntry<string> CE_BossKill_Message;
    internal static ConfigEntry<string> CE_BossKill_Title;
    internal static ConfigEntry<string> CE_BossKill_Url;

    private void Awake()
    {
        Log = Logger;
        CE_GlobalBypassSteamIDs = Config.Bind("General", "GlobalBypassSteamIDs", "", "Platform IDs whose players are not reported, separated by commas (Steam_ and V_ prefixes optional)");
        CE_Server_Enabled = Config.Bind("Server", "Enabled", true, "Report the server going online and offline");
        CE_Server_MessageOnline = Config.Bind("Server", "MessageOnline", "🟢 **Servidor online**", "Message when the server opens");
        CE_Server_MessageOffline = Config.Bind("Server", "MessageOffline", "🔴 **Servidor offline**", "Message when the server shuts down");
        CE_Server_Title = Config.Bind("Server", "Title", "Servidor", "Embed title");
        CE_Server_Url = Config.Bind("Server", "Url", "", "Discord webhook URL; blank sends nothing");
        CE_Players_Enabled = Config.Bind("Players", "Enabled", true, "Report players joining and leaving");
        CE_Players_MessageJoin = Config.Bind("Players", "MessageJoin", "✅ **{0}** conectou", "{0}: player name");
        CE_Players_MessageLeave = Config.Bind("Players", "MessageLeave", "❌ **{0}** desconectou", "{0}: player name");
        CE_Players_Title = Config.Bind("Players", "Title", "Jogador", "Embed title");
        CE_Players_Url = Config.Bind("Players", "Url", "", "Discord webhook URL; blank sends nothing");
        CE_Chat_Enabled = Config.Bind("Chat", "Enabled", true, "Report chat and pings");
        // Templates are composite format strings filled with the listed arguments. In the tests
        // the chat type arrives already bold and translated, giving [**Grito**] for a shout. A
        // template that cannot be filled, such as one using {3}, is posted as written.
        CE_Chat_Message = Config.Bind("Chat", "Message", "[{0}] **{1}**: {2}", "{0}: chat type, {1}: player name, {2}: text");
        CE_Chat_Title = Config.Bind("Chat", "Title", "Chat", "Embed title");
        CE_Chat_Url = Config.Bind("Chat", "Url", "", "Discord webhook URL; blank sends nothing");
        CE_KillFeed_Enabled = Config.Bind("KillFeed", "Enabled", true, "Report player deaths");
        CE_KillFeed_Message = Config.Bind("KillFeed", "Message", "**{0}** foi morto por **{1}**", "{0}: victim, {1}: killer or cause");
        CE_KillFeed_Title = Config.Bind("KillFeed", "Title", "Mortes", "Embed title");
        CE_KillFeed_Url = Config.Bind("KillFeed", "Url", "", "Discord webhook URL; blank sends nothing");
        CE_BossKill_Enabled = Config.Bind("BossKill", "Enabled", true, "Report boss kills");
        CE_BossKill_Message = Config.Bind("BossKill", "Message", "**{0}** matou **{1}**", "{0}: killer, {1}: boss");
        CE_BossKill_Title = Config.Bind("BossKill", "Title", "Morte de Chefes", "Embed title");
        CE_BossKill_Url = Config.Bind("BossKill", "Url", "", "Discord webhook URL; blank sends nothing");
        // PatchAll applies every Harmony patch class in this assembly; it comes after the binds so
        // any patched method that runs finds every entry already bound.
        new Harmony("VikingsWebHook").PatchAll();
    }
}
