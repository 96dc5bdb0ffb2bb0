using DorneVik.Models;

namespace DorneVik.Services;

public static class GameTroubleshootingCatalog
{
    private static readonly DateTime Verified = new(2026, 12, 6);

    public static IReadOnlyList<GameTroubleshootingRule> Rules { get; } =
    [
        Rule("Fortnite","Crash & files","Crash, freeze, missing content or performance error",new[]{"fatal","crash","exception","corrupt","missing file"},new[]{
            "Run Verify in Epic Games Launcher.","Restart the Epic client and Windows, then retry the same mode.",
            "If repair fails, reinstall from a complete official package; follow Epic's storage instructions."},"https://www.epicgames.com/help/fortnite-battle-royale-c-202300000001636/technical-support-c-202300000001719/come-posso-risolvere-errori-arresti-anomali-e-rallentamenti-di-fortnite-su-pc-a202300000015914"),
        Rule("Fortnite","Audio","No sound, wrong output or muted Fortnite channel",new[]{"audio","sound","xaudio","endpoint"},new[]{
            "Verify Windows Volume Mixer is not muted.","Select the intended Windows playback device and confirm it is not disabled.",
            "Update the official audio driver; disable audio enhancements for a test run."},"https://www.epicgames.com/help/en-US/technical-support-c90/general-support-c91/a9226?lang=en-US"),
        Rule("Fortnite","Controller / input","Controller disconnected, wrong layout or input delay",new[]{"controller","gamepad","xinput","input device"},new[]{
            "Reconnect with a direct USB port or supported wireless receiver.","Open Windows Devices to confirm the controller and signed driver state.",
            "Test keyboard/mouse and other USB devices separately; never use hooks or unsupported injectors."}),
        Rule("Fortnite","Renderer / shader","DirectX/device crash or shader stutter",new[]{"directx","dxgi","device removed","shader","gpu"},new[]{
            "Update the official GPU driver and Windows.","Compare DX11, DX12 and Performance Mode through supported in-game settings.",
            "Warm up shaders, then retest the same playlist/scene."}),
        Rule("Fortnite","Network","Login, matchmaking or packet problems",new[]{"timeout","connection","packet","matchmaking","network"},new[]{
            "Check Epic/Fortnite service status.","Restart the router and compare wired Ethernet to Wi-Fi.",
            "Choose the correct region and pause launcher downloads/sync."}),

        Rule("League of Legends","Launch & Vanguard","Client/game fails to launch or Vanguard blocks startup",new[]{"vanguard","van","error","crash","launch"},new[]{
            "Restart the Riot Client and Windows.","Use Riot Client's supported repair path.",
            "For Vanguard, TPM/Secure Boot or policy errors, follow Riot Support; do not disable Vanguard."}),
        Rule("League of Legends","Repair","Missing textures, broken client files or update loop",new[]{"corrupt","missing file","patcher","update"},new[]{
            "Run the Riot/League repair tool.","Close other Riot sessions before retrying.",
            "Update Windows and the official GPU driver if crashes persist."}),
        Rule("League of Legends","Audio","No in-game audio or wrong device",new[]{"audio","sound","device"},new[]{
            "Confirm League's audio sliders and Windows app mixer.","Select the intended Windows output device and test it outside the game.",
            "Restart the client after changing audio drivers/devices."}),
        Rule("League of Legends","Controller / input","Unexpected input device or key/mouse issue",new[]{"input","controller","mouse","keyboard"},new[]{
            "Disconnect unused controllers/headsets and USB devices.","Test native mouse/keyboard and verify vendor drivers.",
            "League is not a controller-first title; do not install input interceptors."}),
        Rule("League of Legends","Connection","Reconnect, lag or packet-loss symptoms",new[]{"reconnect","timeout","packet","lag","connection"},new[]{
            "Use Riot's connection diagnostics and select the correct region.","Compare Ethernet with Wi-Fi and pause background downloads.",
            "Do not edit TCP registry myths; submit logs to Riot if routing is consistently bad."}),

        Rule("Counter-Strike 2","Crash & files","Crash, missing textures or update corruption",new[]{"crash","fatal","missing texture","corrupt","exception"},new[]{
            "Use Steam > Properties > Installed Files > Verify integrity.","Restart Steam and Windows, then update GPU drivers.",
            "Test with no unsupported launch scripts or modified game files."},"https://help.steampowered.com/en/faqs/view/0C48-FCBD-DA71-93EB"),
        Rule("Counter-Strike 2","Shader / renderer","Shader compile stutter or renderer/device issue",new[]{"shader","directx","dxgi","device removed","hitch"},new[]{
            "Warm the shader cache in a repeatable practice scene.","Test supported renderer/driver changes one at a time.",
            "Clear or rebuild caches only through supported launcher/game options when corruption is confirmed."}),
        Rule("Counter-Strike 2","Audio","No voice, footsteps or output device issue",new[]{"audio","sound","voice","microphone"},new[]{
            "Check CS2 audio output and Windows mixer.","Verify the communication endpoint and microphone permission.",
            "Disable vendor audio enhancements for a clean A/B test."}),
        Rule("Counter-Strike 2","Input","Mouse/raw input/keyboard inconsistency",new[]{"input","mouse","keyboard","lag"},new[]{
            "Use a direct USB port and stable polling rate.",
            "Disable Enhance Pointer Precision if the player uses raw input.",
            "Do not automate protected-process launch options or inject overlays."}),
        Rule("Counter-Strike 2","Network","High ping, loss or choke",new[]{"packet","loss","choke","timeout","ping"},new[]{
            "Select the nearest supported server and inspect net graph counters.",
            "Use Ethernet, pause downloads and retest without a VPN.",
            "Submit routing evidence if the issue repeats on one provider/path."}),

        Rule("Minecraft","Crash & restart","Java/Bedrock crash or persistent lag",new[]{"crash","exception","outofmemory","out of memory","fatal"},new[]{
            "Sign out/close Minecraft and related Microsoft/Xbox programs, then restart the PC and connection.",
            "Use the launcher-supported Java/runtime rather than an arbitrary replacement.",
            "For modded Java, test the same instance without optional mods or shaders."},"https://help.minecraft.net/hc/articles/27554449862285"),
        Rule("Minecraft","Video / input devices","Pixel format or controller/USB input issue",new[]{"pixel format","graphics","controller","input","opengl"},new[]{
            "Update GPU drivers and supported Java/OpenGL components.","Disconnect external controllers/headsets/USB devices and retest, especially Java Edition.",
            "Check that the correct GPU is assigned to Java or Bedrock. "},"https://help.minecraft.net/hc/en-us/articles/4409137348877-Minecraft-Java-Edition-Plantages-du-jeu-et-FAQ-sur-les-probl"),
        Rule("Minecraft","Audio","No Minecraft sound after output-device change",new[]{"audio","sound","openal","device"},new[]{
            "Confirm the Windows output and Minecraft volume sliders.","Restart the game/launcher after changing output devices.",
            "For Java, test a vanilla instance before blaming mods or resource packs."}),
        Rule("Minecraft","Memory & mods","Java GC spikes or out-of-memory symptoms",new[]{"gc","heap","memory","outofmemory"},new[]{
            "Use a reasonable heap, not nearly all system RAM.",
            "Compare the exact seed/modpack and remove optional shaders if stutter correlates with chunk rendering.",
            "Update to the modpack's supported loader and Java version."}),
        Rule("Minecraft","Network","Cannot connect or server lag",new[]{"connection","timed out","timeout","packet","lag"},new[]{
            "Restart router/Internet, Xbox networking and the game.","Test a known-supported server and compare wired/Wi-Fi.",
            "Check server-side TPS and mods before assuming a local FPS issue."}),

        Rule("Roblox","Launch / install","Roblox client fails to open or has broken files",new[]{"failed to load","launch","library","corrupt","dll"},new[]{
            "Reinstall Roblox using the official Windows instructions.",
            "If the supported reinstall fails, restart Windows and check OS system-file health.",
            "Do not use executors or modified client packages."},"https://en.help.roblox.com/hc/en-us/articles/203312910-How-Do-I-Reinstall-the-Roblox-Software"),
        Rule("Roblox","Crash / graphics","Experience crashes, freezes or graphics resets",new[]{"crash","freeze","graphics","renderer"},new[]{
            "Test another supported experience to isolate experience-side scripts/content.",
            "Update GPU drivers and Roblox.",
            "Lower the experience's graphics mode through supported UI."}),
        Rule("Roblox","Audio","No sound in one or all experiences",new[]{"audio","sound","volume"},new[]{
            "Confirm Windows mixer and browser/client audio permissions.",
            "Test another experience because creators control many audio assets.",
            "Restart the client after changing output devices."}),
        Rule("Roblox","Controller","Controller works nowhere or only in one experience",new[]{"controller","gamepad","input"},new[]{
            "Check whether the specific experience supports controllers.",
            "Use a supported XInput/direct mode and direct USB/receiver.",
            "Never use an injector to force input handling."}),
        Rule("Roblox","Network","Join, disconnect or server latency issue",new[]{"disconnect","timeout","connection","server"},new[]{
            "Test another experience/region and restart the router.",
            "Use Ethernet and close browser tabs/downloads.",
            "Distinguish a creator/server issue from local networking."}),

        Rule("VALORANT","Vanguard / launch","VAN code, Secure Boot/TPM or Vanguard startup issue",new[]{"van","vanguard","secure boot","tpm","launch"},new[]{
            "Read the displayed VAN error and use Riot's matching official article.",
            "Keep Secure Boot, TPM, driver signing and Vanguard enabled on supported systems.",
            "Use Riot Client repair/reinstall only through Riot support; do not bypass the anti-cheat."}),
        Rule("VALORANT","Client repair","Game/client crash or missing/corrupt files",new[]{"crash","corrupt","missing file","exception"},new[]{
            "Restart Riot Client/Vanguard and Windows.","Use Riot's supported repair/reinstall path.",
            "Update official GPU/chipset drivers without removing security components."}),
        Rule("VALORANT","Audio","No game/voice audio or wrong device",new[]{"audio","sound","voice","microphone"},new[]{
            "Check VALORANT and Windows app mixer.","Select one stable playback/recording endpoint and disable enhancements for testing.",
            "Retest after reboot so Vanguard/protected components initialize cleanly."}),
        Rule("VALORANT","Input / latency","Mouse raw input, overlay or display latency problem",new[]{"input","mouse","latency","overlay"},new[]{
            "Use supported Raw Input Buffer/Reflex settings.","Disable only nonessential overlays after an A/B test.",
            "Do not disable VBS, Secure Boot, TPM or driver signing to chase FPS."}),
        Rule("VALORANT","Network","High ping, packet loss or reconnect",new[]{"ping","packet","timeout","reconnect","network"},new[]{
            "Select the intended region and inspect Riot network diagnostics.",
            "Use wired Ethernet and pause VPN/downloads.",
            "Keep proof/logs for Riot Support if routing is persistently bad."}),

        Rule("Dota 2","Crash & files","Crash, freeze or corrupted game assets",new[]{"crash","freeze","corrupt","missing file"},new[]{
            "Verify integrity in Steam.","Update Windows/GPU drivers if the verified client still fails.",
            "Remove unsupported custom assets/mods before retesting."},"https://help.steampowered.com/en/faqs/view/698B-5A7B-09F5-19FB"),
        Rule("Dota 2","Renderer / shader","Renderer/API or shader issue",new[]{"shader","vulkan","directx","renderer"},new[]{
            "A/B the supported renderer modes on the same replay.","Let shaders compile, then repeat the same team-fight scene.",
            "Restore supported defaults after driver/game updates if configs were changed."}),
        Rule("Dota 2","Audio","Missing or distorted game/voice audio",new[]{"audio","sound","voice","device"},new[]{
            "Check Dota and Windows mixer/output endpoints.","Disable audio enhancements and restart the game.",
            "Test Steam/OS overlays separately if only voice chat is affected."}),
        Rule("Dota 2","Controller / input","Controller/Steam Input conflicts",new[]{"controller","steam input","xinput","input"},new[]{
            "Use the supported Steam Input configuration or disable it for a mouse/keyboard-only test.",
            "Disconnect unused gamepads.","Do not manipulate protected game memory."}),
        Rule("Dota 2","Network","High ping, loss or server disconnect",new[]{"packet","loss","timeout","ping","disconnect"},new[]{
            "Choose the correct server region and compare the same replay/server type.",
            "Use Ethernet and pause Steam downloads.",
            "Keep Steam network diagnostics and exact timestamps for support."}),

        Rule("PUBG: Battlegrounds","Crash & files","Crash, missing texture or corrupted install",new[]{"crash","corrupt","missing texture","exception"},new[]{
            "Restart Windows/Steam and verify integrity of game files.",
            "Collect the latest crash file for PUBG Support when it persists.",
            "Keep BattlEye intact."},"https://support.pubg.com/hc/en-us/articles/900002196723-GENERAL-CRASHING-AND-PERFORMANCE-GUIDE"),
        Rule("PUBG: Battlegrounds","Crash artifacts","Repeated crash dump with stable reproduction",new[]{"crashdump","fatal","exception"},new[]{
            "Zip the latest `%LOCALAPPDATA%\\TslGame\\Saved\\Crashes` artifact as PUBG Support requests.",
            "Do not edit the dump or protected anti-cheat state.","Retest after official driver/file repair."}),
        Rule("PUBG: Battlegrounds","Audio","Footsteps, voice or output missing",new[]{"audio","sound","voice","footstep"},new[]{
            "Check PUBG audio channels and Windows mixer.","Select one output endpoint and verify sample rate/stability.",
            "Compare with a clean supported config only after backing up settings."}),
        Rule("PUBG: Battlegrounds","Controller / input","Controller or input mode issue",new[]{"controller","xinput","input","gamepad"},new[]{
            "Confirm PUBG supports the current mode and use a direct controller connection.",
            "Remove unknown virtual gamepads/input filters.",
            "Do not bypass BattlEye or inject remapping tools."}),
        Rule("PUBG: Battlegrounds","Network / streaming","Lag, packet loss or traversal stutter",new[]{"packet","network","timeout","stutter","streaming"},new[]{
            "Distinguish network loss from storage/RAM/VRAM pressure.",
            "Move to a healthy SSD with free headroom and use Ethernet.",
            "Reduce texture/foliage one tier if VRAM/streaming evidence supports it."}),

        Rule("Call of Duty: Warzone","Settings persistence","Graphics, audio or control settings reset after every launch",new[]{"read-only","config","settings reset","access denied","cloud conflict"},new[]{
            "Close Call of Duty and use DorneVik's 'Fix Call of Duty settings not saving' repair. It only clears unsafe Read-only attributes after backing up the config files.",
            "Pause OneDrive and launcher cloud sync for one controlled test, apply one setting, exit normally, and relaunch.",
            "If the folder is not writable, restore normal user ownership/permissions for Documents\\Call of Duty; do not run the game as a different user or edit protected process files.",
            "Use Battle.net Scan and Repair or Steam Verify Files if settings still reset."}),
        Rule("Call of Duty: Warzone","Scan & repair","Crash, missing assets or launcher update issue",new[]{"crash","corrupt","missing file","error","dev error"},new[]{
            "Use Battle.net/Steam's supported Scan and Repair/Verify Files workflow.",
            "Update official GPU drivers and restart after shader/cache changes.",
            "Keep RICOCHET and platform integrity requirements intact."}),
        Rule("Call of Duty: Warzone","Audio","No voice, footsteps or wrong output",new[]{"audio","sound","voice","footstep"},new[]{
            "Check Warzone audio mix and Windows output/mixer.","Disable spatial/audio enhancements for a test.",
            "Rebuild the platform's audio device selection after reconnecting headsets."}),
        Rule("Call of Duty: Warzone","Controller / input","Aim, deadzone or controller detection issue",new[]{"controller","input","deadzone","xinput"},new[]{
            "Use a supported wired/XInput/console-controller path.",
            "Reset only the game's supported controller profile and deadzones.",
            "Do not use remappers/injectors that conflict with RICOCHET."}),
        Rule("Call of Duty: Warzone","Shader / VRAM","Shader rebuild, traversal hitch or VRAM pressure",new[]{"shader","vram","streaming","stutter","directx"},new[]{
            "Allow shader pre-cache to finish and measure again.",
            "Keep texture streaming below the in-game VRAM target.",
            "Lower textures/effects one tier before changing Windows."}),
        Rule("Call of Duty: Warzone","RICOCHET / security","Anti-cheat, TPM or secure-boot error",new[]{"ricochet","secure boot","tpm","vanguard","anti-cheat"},new[]{
            "Follow Activision's exact error guidance.",
            "Keep Secure Boot/TPM, driver signing and Defender intact.",
            "Do not disable or bypass RICOCHET."}),
        Rule("Call of Duty: Warzone","Launch / network","Packet burst, dev error, crash, slow menus or failed connection",new[]{"packet burst","dev error","disconnect","packet","timeout","crash"},new[]{
            "Run the launcher-supported Scan and Repair/Verify Files path and update the official GPU driver.",
            "Use wired Ethernet, select a compatible server/region, pause launcher downloads and retest without VPN.",
            "Set On-Demand Texture Streaming and texture allocation below the in-game VRAM target when traversal stutter is measured.",
            "Preserve current logs and exact error codes for Activision Support; never disable RICOCHET, Secure Boot or driver signing."}),

        Rule("Grand Theft Auto V","Verify files","Crash, freeze, missing file or poor performance",new[]{"crash","freeze","corrupt","missing file","exception"},new[]{
            "Verify integrity in the Rockstar Games Launcher.",
            "Check DirectX/Visual C++ redistributables from the game's official installation folder.",
            "Review launcher.log and support diagnostics before changing the game."},"https://support.rockstargames.com/articles/1yIMMXYwArdpjqwe6RDItY"),
        Rule("Grand Theft Auto V","Launcher / Social Club","Launcher or sign-in error",new[]{"launcher","social club","sign in","auth","connection"},new[]{
            "Restart the Rockstar Games Launcher and verify network account state.",
            "Use the launcher's supported verify operation.",
            "Do not automatically edit commandline.txt or protected files."}),
        Rule("Grand Theft Auto V","Audio","No music/voice/effects or wrong output device",new[]{"audio","sound","voice","music"},new[]{
            "Check GTA audio channels and Windows output/mixer.","Disable unsupported audio enhancements for a test.",
            "Retest a clean supported profile, especially if mods are involved."}),
        Rule("Grand Theft Auto V","Controller","Controller not detected or conflicting input",new[]{"controller","gamepad","xinput","input"},new[]{
            "Use a supported direct input/XInput mode and disconnect virtual/unused controllers.",
            "Check GTA's controller configuration and signed driver state.","Disable mods only outside GTA Online and never bypass integrity."}),
        Rule("Grand Theft Auto V","Renderer / storage","Texture loss, stutter or DirectX issue",new[]{"texture","directx","streaming","stutter","gpu"},new[]{
            "Move the game to a healthy SSD and leave headroom.","Lower advanced graphics, MSAA, grass and reflections before OS changes.",
            "Separate Legacy/Enhanced and online/modded profiles."})
    ];

    private static GameTroubleshootingRule Rule(string game, string category, string symptom, string[] keywords, string[] fixes,
        string? officialUrl = null) => new()
    {
        Game=game, Category=category, Symptom=symptom, Keywords=keywords, Fixes=fixes,
        OfficialUrl=officialUrl??OfficialHub(game), VerifiedOn=Verified
    };

    private static string OfficialHub(string game) => game switch
    {
        "Fortnite" => "https://www.epicgames.com/help/",
        "League of Legends" => "https://support-leagueoflegends.riotgames.com/",
        "Counter-Strike 2" => "https://help.steampowered.com/",
        "Minecraft" => "https://help.minecraft.net/",
        "Roblox" => "https://en.help.roblox.com/",
        "VALORANT" => "https://support-valorant.riotgames.com/",
        "Dota 2" => "https://help.steampowered.com/",
        "PUBG: Battlegrounds" => "https://support.pubg.com/",
        "Call of Duty: Warzone" or "Call of Duty: Modern Warfare 4" => "https://support.activision.com/",
        "Grand Theft Auto V" => "https://support.rockstargames.com/",
        _ => "https://help.example/"
    };

    public static IReadOnlyList<GameTroubleshootingRule> For(GameProfile profile) => Rules.Where(rule =>
        string.Equals(rule.Game,profile.Name,StringComparison.OrdinalIgnoreCase) ||
        (profile.Name.StartsWith("Call of Duty:",StringComparison.OrdinalIgnoreCase) &&
         rule.Game.Equals("Call of Duty: Warzone",StringComparison.OrdinalIgnoreCase))).ToList();
}
