/*
 * Holds the data model for keeping desktop icons in place: a LayoutProfile maps a
 * monitor-configuration key to one DesktopLayout, whose IconEntry items carry a monitor id plus
 * relative and absolute coordinates. DesktopSnapshot and LiveIcon hold positions as they are read
 * from the desktop. A RestorePlan gathers PlannedMove entries, each from one point to another,
 * together with counters and lists that sort icons into matched, skipped and unmatched groups.
 * AppSettings holds user preferences, and Normalize resets any out-of-range value to a default.
 * Strings turns text keys into Dutch or English UI text, falling back to Dutch and then to the key
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IconLock.Core
{
    /// <summary>
    /// Ok is the first member and so has the value 0, which is also what an unassigned SaveVerdict
    /// field or default(SaveVerdict) holds.
    /// </summary>
    public enum SaveVerdict
    {
        Ok,
        Empty,
        SuspiciousDrop
    }

    // One saved icon layout: the icons of one or more monitors for one specific monitor configuration.
    public sealed class DesktopLayout
    {
        /// <summary>
        /// Nothing in this type ties ConfigKey to the key under which LayoutProfile.Layouts stores
        /// the layout, so code that stores a layout has to keep the two equal itself.
        /// </summary>
        public string ConfigKey { get; set; } = "";
        public string ConfigLabel { get; set; } = "";  // human readable, e.g. "1920×1080 + 2560×1600 (portrait)"
        public List<MonitorInfo> Monitors { get; set; } = new List<MonitorInfo>();
        public List<IconEntry> Icons { get; set; } = new List<IconEntry>();
        /// <summary>
        /// Stays default(DateTime), which is DateTime.MinValue, unless whoever builds the layout
        /// sets it; Clone copies it unchanged.
        /// </summary>
        public DateTime SavedUtc { get; set; }
        /// <summary>
        /// Defaults to "manual", and the type accepts any other string without checking it.
        /// </summary>
        public string Source { get; set; } = "manual";

        /// <summary>
        /// Returns a copy whose lists are new, so adding, removing or editing icons or monitors on
        /// the copy leaves this layout's lists alone. Each MonitorInfo goes through its own Clone.
        /// Each IconEntry is rebuilt from exactly seven properties (Key, Name, MonitorId, RelX,
        /// RelY, X, Y), so a property added to IconEntry later is dropped by the copy until it is
        /// listed here. Strings are shared, which is harmless because they cannot change.
        /// </summary>
        public DesktopLayout Clone()
        {
            return new DesktopLayout
            {
                ConfigKey = ConfigKey,
                ConfigLabel = ConfigLabel,
                Monitors = Monitors.Select(m => m.Clone()).ToList(),
                Icons = Icons.Select(i => new IconEntry
                {
                    Key = i.Key, Name = i.Name, MonitorId = i.MonitorId,
                    RelX = i.RelX, RelY = i.RelY, X = i.X, Y = i.Y
                }).ToList(),
                SavedUtc = SavedUtc,
                Source = Source
            };
        }
    }

    // A named profile. At most one icon layout is saved per monitor configuration.
    public sealed class LayoutProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// The ordinal comparer matches keys exactly and is case-sensitive, so "A" and "a" would be
        /// two configurations. Assigning to an existing key replaces its layout, which is what
        /// keeps the rule of one layout per configuration.
        /// </summary>
        public Dictionary<string, DesktopLayout> Layouts { get; set; } =
            new Dictionary<string, DesktopLayout>(StringComparer.Ordinal);
    }

    // A monitor configuration (combination of physical screens) seen before.
    public sealed class KnownConfiguration
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public List<MonitorInfo> Monitors { get; set; } = new List<MonitorInfo>();
        /// <summary>
        /// Both timestamps default to DateTime.MinValue, and nothing here checks that FirstSeenUtc
        /// is not later than LastSeenUtc.
        /// </summary>
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public sealed class AppSettings
    {
        /// <summary>
        /// The only restore delays Normalize accepts, in seconds. readonly fixes only the array
        /// reference, so writing to an element would change what Normalize allows.
        /// </summary>
        public static readonly int[] AllowedDelays = { 1, 2, 5, 10 };

        /// <summary>
        /// Normalize does not look at SchemaVersion, so an unexpected number passes through
        /// unchanged.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Language { get; set; } = "";      // "" = not chosen yet, "nl", "en"
        public string Theme { get; set; } = "dark";     // dark | light | system
        public bool LockEnabled { get; set; } = true;
        public int RestoreDelaySeconds { get; set; } = 2;
        public bool StartMinimized { get; set; } = true;
        public bool RestoreAfterLogon { get; set; } = true;
        public bool AdoptUserMoves { get; set; } = true;
        public bool AdoptNewIcons { get; set; } = true;
        public bool FirstRunDone { get; set; } = false;
        /// <summary>
        /// An empty string means no profile is chosen; Normalize does not check it against any
        /// existing profile.
        /// </summary>
        public string ActiveProfileId { get; set; } = "";
        public string LastInstallerLanguage { get; set; } = "";

        /// <summary>
        /// Repairs three fields in place and leaves the rest as they are. An invalid value is
        /// replaced by the same default the property starts with, except Language, which returns to
        /// "" (not chosen yet). Calling it twice gives the same result as calling it once.
        /// </summary>
        public void Normalize()
        {
            // Example: 3 is not in {1, 2, 5, 10}, so it becomes 2, while 5 is kept; 0 and negative
            // values also become 2.
            if (AllowedDelays.Contains(RestoreDelaySeconds) == false) RestoreDelaySeconds = 2;
            // The comparison is exact and case-sensitive, so "Dark" or "LIGHT" is reset to "dark".
            if (Theme != "dark" && Theme != "light" && Theme != "system") Theme = "dark";
            // Only "", "nl" and "en" survive, so "de" or "EN" becomes "", which counts as no
            // language chosen.
            if (Language != "" && Language != "nl" && Language != "en") Language = "";
        }
    }

    /// <summary>
    /// An icon as read from the desktop at one moment. X and Y are plain integer coordinates, with
    /// no monitor id or relative position as IconEntry has.
    /// </summary>
    public sealed class LiveIcon
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// Whether the icon was selected when it was read; it is copied along as read and nothing
        /// in this type uses it.
        /// </summary>
        public bool Selected { get; set; }
    }

    /// <summary>
    /// When a snapshot is built without setting them, the spacing values default to 75 and 100, the
    /// origin to 0, 0 and ReadUtc to DateTime.MinValue.
    /// </summary>
    public sealed class DesktopSnapshot
    {
        public int OriginX { get; set; }
        public int OriginY { get; set; }
        public int SpacingX { get; set; } = 75;
        public int SpacingY { get; set; } = 100;
        /// <summary>
        /// Kept only as a flag; nothing in this type changes behaviour because of it.
        /// </summary>
        public bool AutoArrange { get; set; }
        public List<LiveIcon> Icons { get; set; } = new List<LiveIcon>();
        public DateTime ReadUtc { get; set; }
    }

    /// <summary>
    /// One icon's move from (FromX, FromY) to (ToX, ToY). Nothing here checks that the two points
    /// differ.
    /// </summary>
    public sealed class PlannedMove
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public int FromX { get; set; }
        public int FromY { get; set; }
        public int ToX { get; set; }
        public int ToY { get; set; }
    }

    /// <summary>
    /// Filled in step by step by whoever builds the plan. Only ConfigMatches, Partial and InPlace
    /// have setters; every list and the dictionary is get-only and created empty, so callers add to
    /// them but cannot replace them.
    /// </summary>
    public sealed class RestorePlan
    {
        public bool ConfigMatches { get; set; }
        public bool Partial { get; set; }  // not every configured monitor is physically present
        /// <summary>
        /// Each PlannedMove here is one icon to reposition; its count is separate from InPlace.
        /// </summary>
        public List<PlannedMove> Moves { get; } = new List<PlannedMove>();
        /// <summary>
        /// A bare counter with no link to any list, so it must be raised by hand wherever an icon
        /// is found already in position.
        /// </summary>
        public int InPlace { get; set; }
        public List<string> MissingOnDesktop { get; } = new List<string>();
        public List<LiveIcon> NotInLayout { get; } = new List<LiveIcon>();
        public List<string> SkippedNoMonitor { get; } = new List<string>();
        public List<string> SkippedOffscreen { get; } = new List<string>();
        public List<string> SkippedBlocked { get; } = new List<string>();
        /// <summary>
        /// Keys are compared ordinally, so two strings that differ only in case are separate
        /// entries.
        /// </summary>
        public Dictionary<string, IconEntry> Matched { get; } = new Dictionary<string, IconEntry>(StringComparer.Ordinal);
    }

    public static class Strings
    {
        /// <summary>
        /// Starts as "nl" on its own and is not read from AppSettings.Language here. Any value
        /// other than "en" selects the Dutch table in T.
        /// </summary>
        public static string Language { get; set; } = "nl";

        /// <summary>
        /// Looks a key up in three steps: the table for the current language, then Nl, then the key
        /// itself. Example: with Language "en" and a key only in Nl, the Dutch text comes back; a
        /// key in neither table comes back unchanged, so an unknown key shows up in the UI as its
        /// own name and no exception is thrown.
        /// </summary>
        public static string T(string key)
        {
            // Only an exact "en" picks English; "EN", "" or "de" all use Nl.
            Dictionary<string, string> dict = Language == "en" ? En : Nl;
            string value;
            if (dict.TryGetValue(key, out value)) return value;
            // This second lookup only matters when the English table lacks a key; under Dutch it
            // repeats the first lookup.
            if (Nl.TryGetValue(key, out value)) return value;
            return key;
        }

        /// <summary>
        /// For texts with {0}-style placeholders. Example: with Language "en", F("msg.saved", 12,
        /// 2) gives "Layout saved: 12 icons on 2 monitor(s).", while T alone would return the text
        /// with "{0}" and "{1}" still in it.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            // String.Format throws a FormatException when a text refers to more arguments than are
            // passed, e.g. F("msg.saveDrop", 5) with only one argument. Extra arguments are
            // ignored. An unknown key is returned as-is and formatted too, so a key containing
            // braces could throw as well.
            return String.Format(T(key), args);
        }

        /// <summary>
        /// The Dutch table is also the fallback for every lookup, so a key added only here still
        /// yields text under English. Texts with placeholders such as "{0}" must go through F with
        /// that many arguments. The field is readonly, but the dictionary itself stays mutable.
        /// </summary>
        public static readonly Dictionary<string, string> Nl = new Dictionary<string, string>
        {
            { "app.subtitle", "desktop lock" },

            { "state.locked", "Vergrendeld" },
            { "state.off", "Uitgeschakeld" },
            { "state.restoring", "Herstellen…" },
            { "state.pending", "Afwijking — herstel over {0} s" },
            { "state.waiting", "Wachten op stabiel bureaublad…" },
            { "state.unknown", "Onbekende monitorconfiguratie" },
            { "state.nolayout", "Nog geen indeling opgeslagen" },
            { "state.paused", "Gepauzeerd: herstel-lus voorkomen" },
            { "state.explorer", "Verkenner niet bereikbaar" },
            { "state.autoarrange", "‘Automatisch schikken’ staat aan" },
            { "state.dragging", "Je sleept – herstel wacht" },

            { "tag.locked", "LOCKED" }, { "tag.off", "OFF" }, { "tag.busy", "RESTORE" },
            { "tag.wait", "WAIT" }, { "tag.check", "CHECK" },

            { "switch.on", "ON" }, { "switch.off", "OFF" },
            { "hint.on", "Klik om te ontgrendelen" },
            { "hint.off", "Klik om te vergrendelen" },

            { "tile.icons", "Pictogrammen" },
            { "tile.monitors", "Monitoren" },
            { "tile.restored", "Hersteld" },

            { "tab.layout", "INDELING" },
            { "tab.settings", "INSTELLINGEN" },
            { "tab.info", "INFO" },

            { "btn.save", "Indeling opslaan" },
            { "btn.restore", "Indeling herstellen" },
            { "btn.new", "Nieuw" },
            { "btn.rename", "Hernoemen" },
            { "btn.delete", "Verwijderen" },
            { "btn.ok", "OK" }, { "btn.cancel", "Annuleren" }, { "btn.yes", "Ja" }, { "btn.no", "Nee" },
            { "btn.close", "Sluiten" },
            { "btn.openFolder", "Gegevensmap" },
            { "btn.backups", "Back-ups…" },
            { "btn.log", "Logboek" },
            { "btn.restoreBackup", "Terugzetten" },

            { "sec.profile", "PROFIEL" },
            { "sec.configs", "OPGESLAGEN CONFIGURATIES" },
            { "sec.monitors", "AANGESLOTEN MONITOREN" },
            { "sec.lock", "VERGRENDELING" },
            { "sec.startup", "OPSTARTEN" },
            { "sec.look", "WEERGAVE" },
            { "sec.data", "GEGEVENS" },

            { "set.delay", "Hersteltijd" },
            { "set.delay.desc", "Hoe lang een ongewenste verplaatsing mag duren voordat ze wordt teruggezet." },
            { "set.adoptUser", "Eigen verplaatsingen overnemen" },
            { "set.adoptUser.desc", "Pictogrammen die je zelf met de muis versleept, worden onderdeel van de indeling." },
            { "set.adoptNew", "Nieuwe pictogrammen opnemen" },
            { "set.adoptNew.desc", "Nieuwe bureaubladitems worden vastgezet op de plek waar Windows ze neerzet." },
            { "set.startWin", "Starten met Windows" },
            { "set.startWin.desc", "Start bij aanmelden in het systeemvak." },
            { "set.startMin", "Geminimaliseerd starten" },
            { "set.startMin.desc", "Bij automatisch starten alleen het systeemvakpictogram tonen." },
            { "set.autoRestore", "Automatisch herstellen na aanmelden" },
            { "set.autoRestore.desc", "Na een herstart wacht (icon)lock tot Verkenner en de monitoren stabiel zijn en zet dan de indeling terug." },
            { "set.theme", "Thema" }, { "set.theme.dark", "Donker" }, { "set.theme.light", "Licht" }, { "set.theme.system", "Systeem" },
            { "set.lang", "Taal" },

            { "profile.default", "Standaard" },
            { "profile.newName", "Nieuw profiel" },
            { "profile.nameTitle", "Profielnaam" },
            { "profile.deleteConfirm", "Profiel ‘{0}’ verwijderen? Er blijft een back-up bewaard." },
            { "profile.lastOne", "Het laatste profiel kan niet worden verwijderd." },

            { "config.current", "huidig" },
            { "config.none", "Nog geen indeling in dit profiel. Rangschik je pictogrammen en klik op ‘Indeling opslaan’." },
            { "config.icons", "{0} pictogrammen" },
            { "config.missingCurrent", "Voor de huidige configuratie is nog niets opgeslagen." },

            { "mon.primary", "hoofdscherm" }, { "mon.portrait", "staand" }, { "mon.landscape", "liggend" },

            { "msg.saved", "Indeling opgeslagen: {0} pictogrammen op {1} monitor(en)." },
            { "msg.restored", "{0} pictogram(men) teruggezet." },
            { "msg.nothing", "Alles staat al op zijn plek." },
            { "msg.saveEmpty", "Er zijn geen bureaubladpictogrammen gevonden. Er is niets opgeslagen." },
            { "msg.saveDrop", "De nieuwe indeling bevat maar {0} pictogrammen, de opgeslagen indeling {1}. Toch overschrijven? (De oude blijft als back-up bewaard.)" },
            { "msg.unknownRestore", "Voor deze monitorconfiguratie is geen indeling opgeslagen. Alleen pictogrammen op monitoren die exact overeenkomen ({0}) terugzetten?" },
            { "msg.unknownNone", "Voor deze monitorconfiguratie is geen indeling opgeslagen en geen enkele monitor komt overeen. Er wordt niets verplaatst." },
            { "msg.explorer", "Het bureaublad van Verkenner is niet bereikbaar: {0}" },
            { "msg.autoArrange", "‘Pictogrammen automatisch schikken’ staat aan. Windows bepaalt dan zelf de volgorde; zet het uit via rechtsklik op het bureaublad › Beeld." },
            { "msg.paused", "(icon)lock heeft de vergrendeling gepauzeerd omdat Windows de pictogrammen steeds opnieuw verplaatste. Zet de vergrendeling uit en weer aan om verder te gaan." },
            { "msg.restoredBackup", "Back-up teruggezet." },
            { "msg.skipped", "{0} overgeslagen (buiten beeld of steeds teruggeschoven)." },
            { "msg.alreadyRunning", "(icon)lock draait al." },
            { "msg.startupFailed", "Kon de opstartinstelling niet wijzigen: {0}" },

            { "backups.title", "Back-ups" },
            { "backups.none", "Nog geen back-ups." },
            { "backups.item", "{0} · {1} · {2} config. · {3} pictogrammen" },

            { "tray.toggle", "Desktop Lock aan/uit" },
            { "tray.save", "Indeling opslaan" },
            { "tray.restore", "Indeling herstellen" },
            { "tray.open", "Openen" },
            { "tray.settings", "Instellingen" },
            { "tray.exit", "Afsluiten" },

            { "info.how.title", "Zo werkt het" },
            { "info.how", "(icon)lock leest de posities van je bureaubladpictogrammen via de officiële shell-interfaces van Windows (IShellWindows › IFolderView) en zet ze daarmee ook terug. Er wordt geen code in Verkenner geïnjecteerd en er zijn geen beheerdersrechten nodig.\n\nPosities worden per monitor opgeslagen, gekoppeld aan de vaste Windows-ID van elk scherm. Gewijzigde schermnummers, een ander hoofdscherm of negatieve coördinaten maken daardoor niet uit. Elke monitorconfiguratie (aantal schermen, resolutie, oriëntatie, schaal) heeft een eigen indeling.\n\nVerkenner meldt het verplaatsen van pictogrammen niet. (icon)lock reageert daarom direct op scherm-, slaap-, aanmeld- en Verkenner-gebeurtenissen en controleert daarnaast elke 2 seconden de posities (± 1,5 ms werk)." },
            { "info.limits.title", "Eerlijke grenzen" },
            { "info.limits", "• Windows kent geen echte vergrendeling van pictogrammen. (icon)lock bewaakt de indeling en zet afwijkingen binnen de ingestelde hersteltijd terug.\n• Bij een onbekende monitorconfiguratie wordt nooit automatisch iets verplaatst.\n• Met ‘Automatisch schikken’ aan kan Windows niet worden overruled.\n• Eigen sleepacties worden herkend aan de muisknop en de selectie in Verkenner. Wil je bewust alles herschikken, zet de vergrendeling dan even uit en sla daarna op." },
            { "info.data", "Gegevens: {0}" },

            { "dlg.confirm", "Bevestigen" },
            { "log.title", "Logboek" }
        };

        /// <summary>
        /// The English table is used only when Strings.Language is exactly "en". Any key missing
        /// here falls back to Nl, and a placeholder text here should use the same argument
        /// positions as its Dutch version, because callers pass one argument list to F whichever
        /// language is active.
        /// </summary>
        public static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "app.subtitle", "desktop lock" },

            { "state.locked", "Locked" },
            { "state.off", "Disabled" },
            { "state.restoring", "Restoring…" },
            { "state.pending", "Change detected — restoring in {0} s" },
            { "state.waiting", "Waiting for a stable desktop…" },
            { "state.unknown", "Unknown monitor configuration" },
            { "state.nolayout", "No layout saved yet" },
            { "state.paused", "Paused: restore loop prevented" },
            { "state.explorer", "Explorer not reachable" },
            { "state.autoarrange", "‘Auto arrange’ is on" },
            { "state.dragging", "You are dragging – restore waits" },

            { "tag.locked", "LOCKED" }, { "tag.off", "OFF" }, { "tag.busy", "RESTORE" },
            { "tag.wait", "WAIT" }, { "tag.check", "CHECK" },

            { "switch.on", "ON" }, { "switch.off", "OFF" },
            { "hint.on", "Click to unlock" },
            { "hint.off", "Click to lock" },

            { "tile.icons", "Icons" },
            { "tile.monitors", "Monitors" },
            { "tile.restored", "Restored" },

            { "tab.layout", "LAYOUT" },
            { "tab.settings", "SETTINGS" },
            { "tab.info", "INFO" },

            { "btn.save", "Save layout" },
            { "btn.restore", "Restore layout" },
            { "btn.new", "New" },
            { "btn.rename", "Rename" },
            { "btn.delete", "Delete" },
            { "btn.ok", "OK" }, { "btn.cancel", "Cancel" }, { "btn.yes", "Yes" }, { "btn.no", "No" },
            { "btn.close", "Close" },
            { "btn.openFolder", "Data folder" },
            { "btn.backups", "Backups…" },
            { "btn.log", "Log" },
            { "btn.restoreBackup", "Restore" },

            { "sec.profile", "PROFILE" },
            { "sec.configs", "SAVED CONFIGURATIONS" },
            { "sec.monitors", "CONNECTED MONITORS" },
            { "sec.lock", "LOCK" },
            { "sec.startup", "STARTUP" },
            { "sec.look", "APPEARANCE" },
            { "sec.data", "DATA" },

            { "set.delay", "Restore delay" },
            { "set.delay.desc", "How long an unwanted move may last before it is put back." },
            { "set.adoptUser", "Keep my own moves" },
            { "set.adoptUser.desc", "Icons you drag with the mouse become part of the layout." },
            { "set.adoptNew", "Include new icons" },
            { "set.adoptNew.desc", "New desktop items are locked where Windows places them." },
            { "set.startWin", "Start with Windows" },
            { "set.startWin.desc", "Starts in the notification area when you sign in." },
            { "set.startMin", "Start minimized" },
            { "set.startMin.desc", "When started automatically, only show the tray icon." },
            { "set.autoRestore", "Restore after signing in" },
            { "set.autoRestore.desc", "After a restart (icon)lock waits until Explorer and the monitors are stable, then puts the layout back." },
            { "set.theme", "Theme" }, { "set.theme.dark", "Dark" }, { "set.theme.light", "Light" }, { "set.theme.system", "System" },
            { "set.lang", "Language" },

            { "profile.default", "Default" },
            { "profile.newName", "New profile" },
            { "profile.nameTitle", "Profile name" },
            { "profile.deleteConfirm", "Delete profile ‘{0}’? A backup is kept." },
            { "profile.lastOne", "The last profile cannot be deleted." },

            { "config.current", "current" },
            { "config.none", "No layout in this profile yet. Arrange your icons and click ‘Save layout’." },
            { "config.icons", "{0} icons" },
            { "config.missingCurrent", "Nothing saved for the current configuration yet." },

            { "mon.primary", "primary" }, { "mon.portrait", "portrait" }, { "mon.landscape", "landscape" },

            { "msg.saved", "Layout saved: {0} icons on {1} monitor(s)." },
            { "msg.restored", "{0} icon(s) put back." },
            { "msg.nothing", "Everything is already in place." },
            { "msg.saveEmpty", "No desktop icons were found. Nothing was saved." },
            { "msg.saveDrop", "The new layout has only {0} icons, the saved layout has {1}. Overwrite anyway? (The old one is kept as a backup.)" },
            { "msg.unknownRestore", "No layout is saved for this monitor configuration. Only restore icons on monitors that match exactly ({0})?" },
            { "msg.unknownNone", "No layout is saved for this monitor configuration and no monitor matches. Nothing is moved." },
            { "msg.explorer", "The Explorer desktop is not reachable: {0}" },
            { "msg.autoArrange", "‘Auto arrange icons’ is on. Windows then decides the order itself; turn it off via right-click on the desktop › View." },
            { "msg.paused", "(icon)lock paused the lock because Windows kept moving the icons again. Turn the lock off and on to continue." },
            { "msg.restoredBackup", "Backup restored." },
            { "msg.skipped", "{0} skipped (off screen or pushed back repeatedly)." },
            { "msg.alreadyRunning", "(icon)lock is already running." },
            { "msg.startupFailed", "Could not change the startup setting: {0}" },

            { "backups.title", "Backups" },
            { "backups.none", "No backups yet." },
            { "backups.item", "{0} · {1} · {2} config. · {3} icons" },

            { "tray.toggle", "Desktop Lock on/off" },
            { "tray.save", "Save layout" },
            { "tray.restore", "Restore layout" },
            { "tray.open", "Open" },
            { "tray.settings", "Settings" },
            { "tray.exit", "Exit" },

            { "info.how.title", "How it works" },
            { "info.how", "(icon)lock reads your desktop icon positions through Windows' official shell interfaces (IShellWindows › IFolderView) and uses the same interfaces to put them back. Nothing is injected into Explorer and no administrator rights are needed.\n\nPositions are stored per monitor, tied to each screen's fixed Windows ID. Changed display numbers, a different primary screen or negative coordinates therefore don't matter. Every monitor configuration (number of screens, resolution, orientation, scale) has its own layout.\n\nExplorer does not announce icon moves. (icon)lock therefore reacts immediately to display, sleep, sign-in and Explorer events and also checks the positions every 2 seconds (about 1.5 ms of work)." },
            { "info.limits.title", "Honest limits" },
            { "info.limits", "• Windows has no real icon lock. (icon)lock watches the layout and puts changes back within the restore delay.\n• With an unknown monitor configuration nothing is ever moved automatically.\n• With ‘Auto arrange’ on, Windows cannot be overruled.\n• Your own drags are recognised by the mouse button and Explorer's selection. To rearrange everything on purpose, turn the lock off for a moment and save afterwards." },
            { "info.data", "Data: {0}" },

            { "dlg.confirm", "Confirm" },
            { "log.title", "Log" }
        };
    }
}
