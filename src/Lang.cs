/*
 * Holds the English and German text for each token the mod uses and registers both with Jotunn's
 * localization. Register splits the table into one dictionary per language and passes each to
 * AddTranslation. T looks a token up through the game's Localization with a "$" prefix and fills
 * numbered placeholders. The item tokens match the "$"+prefab names that Items.Config gives the
 * items.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FarmingTools
{
    public static class Lang
    {
        /// <summary>
        /// One tuple per token. Hover texts keep rich-text tags and nested $KEY_ tokens inside the
        /// translation, and {0}/{1} slots are filled later by T.
        /// </summary>
        private static readonly (string Token, string English, string German)[] Texts =
        {
            ("ft_plough", "Iron plough", "Eisenpflug"),
            ("ft_plough_desc", "Two iron shares on a frame of dark wood. Hitch it like a cart and lower the shares: behind you the soil turns into a field, two strides wide. Heavy work – it costs stamina.",
                "Zwei eiserne Scharen an einem Rahmen aus Dunkelholz. Spann ihn an wie einen Karren und senk die Scharen: Hinter dir wird der Boden zum Acker, zwei Schritte breit. Schwere Arbeit – sie kostet Ausdauer."),
            ("ft_seeddrill", "Dvergr seed drill", "Dvergr-Sämaschine"),
            ("ft_seeddrill_desc", "A Dvergr machine: fill its hopper with seed and pull it over a ploughed field. Five coulters lay the seed in even rows, as close as the plants still grow well – or in rows with a lane between. It sows only where a plant would grow.",
                "Eine Maschine der Dvergr: Füll den Saatkasten und zieh sie über einen gepflügten Acker. Fünf Scheibenschare legen die Saat in gleichmäßige Reihen, so dicht, wie die Pflanzen noch gut wachsen – oder in Reihen mit Gassen dazwischen. Sie sät nur, wo eine Pflanze auch wächst."),
            ("ft_hopper", "Seed hopper", "Saatkasten"),
            ("ft_reaper", "Reaper", "Erntewagen"),
            ("ft_reaper_desc", "A crop box of ashwood behind a header three metres wide: the reel lays the stalks onto the cutter bar, and what the header cuts lands in the box. It takes what a scythe takes. Set it to sow as well and it puts the same crop back from the seed in the box.",
                "Ein Erntekasten aus Aschholz hinter einem drei Meter breiten Mähwerk: Die Haspel legt die Halme auf den Messerbalken, und was das Mähwerk schneidet, landet im Kasten. Er nimmt, was auch die Sense nimmt. Stellst du ihn auf Nachsäen, setzt er dieselbe Frucht aus der Saat im Kasten gleich wieder."),
            ("ft_cropbox", "Crop box", "Erntekasten"),
            ("ft_seedbag", "Seed bag", "Saatbeutel"),
            ("ft_seedbag_desc", "A leather pouch of seed on the belt. Each crop you plant with the cultivator also goes into the eight places around it – three by three, as close as the plants still grow well. Every plant costs its seed.",
                "Ein Lederbeutel voll Saat am Gürtel. Jede Pflanze, die du mit dem Kultivator setzt, kommt auch auf die acht Plätze ringsum – drei mal drei, so dicht, wie die Pflanzen noch gut wachsen. Jede Pflanze kostet ihre Saat."),
            ("ft_staffofplenty", "Staff of Plenty", "Stab der Fülle"),
            ("ft_staffofplenty_desc", "A staff of the Deep North, bound with bloodgold and Nornathread. Raise it, and everything ripe around you gives up its fruit – crops, mushrooms, berries on the bush, flowers – and the harvest flies to your hands. Its second power sows your seed into the cultivated soil around you.",
                "Ein Stab aus dem Tiefen Norden, mit Gold beschlagen und mit Nornengarn umwunden. Heb ihn, und alles Reife um dich herum gibt seine Frucht her – Feldfrüchte, Pilze, Beeren am Strauch, Blumen –, und die Ernte fliegt dir in die Hände. Seine zweite Kraft sät deine Saat in den bestellten Boden um dich."),
            ("ft_hover_hitch", "[<color=yellow><b>$KEY_Use</b></color>] Hitch / unhitch", "[<color=yellow><b>$KEY_Use</b></color>] Anspannen / abspannen"),
            ("ft_hover_plough_lower", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lower the shares", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Scharen senken"),
            ("ft_hover_plough_lift", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lift the shares", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Scharen heben"),
            ("ft_hover_pattern", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Sowing: {0}", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Säen: {0}"),
            ("ft_pattern_dense", "dense", "dicht"),
            ("ft_pattern_rows", "rows with lanes", "Reihen mit Gassen"),
            ("ft_pattern_off", "coulters lifted", "Schare gehoben"),
            ("ft_hover_reap", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Header: {0}", "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Mähwerk: {0}"),
            ("ft_reap_on", "reaping", "mähen"),
            ("ft_reap_sow", "reaping and sowing again", "mähen und nachsäen"),
            ("ft_reap_off", "lifted", "gehoben"),
            ("ft_hover_seed", "Seed: {0} ({1})", "Saat: {0} ({1})"),
            ("ft_hover_noseed", "No seed in the hopper", "Keine Saat im Kasten"),
            ("ft_hover_seedbox", "Seed in the crop box: {0}", "Saat im Erntekasten: {0}"),
            ("ft_hover_noseedbox", "No seed in the crop box", "Keine Saat im Erntekasten"),
            ("ft_msg_tired", "Too tired to plough.", "Zu erschöpft zum Pflügen."),
            ("ft_msg_ward", "This land is warded.", "Dieses Land ist geschützt."),
            ("ft_msg_boxfull", "The crop box is full.", "Der Erntekasten ist voll."),
            ("ft_msg_noseed", "No seed in the hopper that grows here.", "Keine Saat im Kasten, die hier wächst."),
            ("ft_msg_noseed_for", "No {0} left in the crop box to sow again.", "Keine {0} mehr im Erntekasten zum Nachsäen."),
            ("ft_msg_noseed_staff", "You carry no seed that grows here.", "Du trägst keine Saat, die hier wächst.")
        };

        public static void Register()
        {
            // The mod's CustomLocalization from Jotunn, which both languages are added to.
            var l = LocalizationManager.Instance.GetLocalization();
            var english = new Dictionary<string, string>();
            var german = new Dictionary<string, string>();
            // Indexer assignment means a repeated token would overwrite the earlier text instead
            // of throwing.
            foreach (var (token, en, de) in Texts)
            {
                english[token] = en;
                german[token] = de;
            }
            // The language names must match the game's language names for the texts to be picked
            // up.
            l.AddTranslation("English", english);
            l.AddTranslation("German", german);
        }

        public static string T(string token, params object[] args)
        {
            // Without a Localization instance, the bare token is returned, without the "$".
            // Example: T("ft_hover_seed", "Turnip", 5) in English gives "Seed: Turnip (5)".
            var s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // With no arguments the text is returned unformatted, so any braces stay as written.
            if (args == null || args.Length == 0) return s;
            // A placeholder without a matching argument, such as {1} with only one argument,
            // throws FormatException. The unformatted text is returned instead.
            try { return string.Format(s, args); }
            catch (System.FormatException) { return s; }
        }
    }
}
