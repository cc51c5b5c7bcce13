// Stand-in for the game's localization: $tokens replaced by the words of the selected language.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();
    private string _language = "English";

    /// <summary>
    /// This stub knows only English and German, filled from the fixed table below. The game reads
    /// its words for many languages from its translation files.
    /// </summary>
    public Localization()
    {
        var en = new Dictionary<string, string>();
        var de = new Dictionary<string, string>();
        foreach (var (token, english, german) in Vanilla)
        {
            en[token] = english;
            de[token] = german;
        }
        AddWords("English", en);
        AddWords("German", de);
    }

    public void SetLanguage(string language) => _language = string.IsNullOrEmpty(language) ? "English" : language;


    public void AddWords(string language, IDictionary<string, string> words)
    {
        if (!_words.TryGetValue(language, out var table)) _words[language] = table = new Dictionary<string, string>();
        foreach (var kv in words) table[kv.Key] = kv.Value;
    }

    public string Localize(string text) => Localize(text, 0);

    // Words may hold tokens themselves ("$KEY_Use" inside a hover text); they are expanded a few levels deep.
    private string Localize(string text, int depth)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            if (text[i] == '$')
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (text[i] != '$' || end == i + 1)
            {
                sb.Append(text[i++]);
                continue;
            }
            string token = text.Substring(i + 1, end - i - 1);
            string word = Find(_language, token) ?? Find("English", token);
            sb.Append(word == null ? "$" + token : depth < 4 ? Localize(word, depth + 1) : word);
            i = end;
        }
        return sb.ToString();
    }

    private string Find(string language, string token)
        => _words.TryGetValue(language, out var table) && table.TryGetValue(token, out var w) ? w : null;

    // The vanilla words the stand-in content uses: token (without '$'), English, German.
    private static readonly (string, string, string)[] Vanilla =
    {
        ("KEY_Use", "E", "E"), ("KEY_AltPlace", "Left Shift", "Umschalt links"),
        ("hud_eitrrequired", "Not enough eitr", "Nicht genug Eitr"), ("hud_staminarequired", "Not enough stamina", "Nicht genug Ausdauer"),
        ("msg_cart_toofar", "Too far away", "Zu weit entfernt"), ("msg_skillup", "Skill improved", "Fertigkeit verbessert"),
        ("skill_farming", "Farming", "Ackerbau"), ("skill_elementalmagic", "Elemental magic", "Elementarmagie"),
        ("piece_cart_attach", "Attach", "Anspannen"), ("piece_cart_detach", "Detach", "Abspannen"),
        ("item_wood", "Wood", "Holz"), ("item_finewood", "Fine wood", "Feines Holz"),
        ("item_yggdrasilwood", "Yggdrasil wood", "Yggdrasilholz"), ("item_blackwood", "Ashwood", "Aschholz"),
        ("item_frostwood", "Frostwood", "Frostholz"), ("item_stone", "Stone", "Stein"), ("item_flint", "Flint", "Feuerstein"),
        ("item_resin", "Resin", "Harz"), ("item_iron", "Iron", "Eisen"), ("item_ironnails", "Iron nails", "Eisennägel"),
        ("item_bronzenails", "Bronze nails", "Bronzenägel"), ("item_copper", "Copper", "Kupfer"),
        ("item_blackmetal", "Black metal", "Schwarzmetall"), ("item_flametal", "Flametal", "Flammenmetall"),
        ("item_gold", "Gold", "Gold"), ("item_mechanicalspring", "Mechanical spring", "Mechanische Feder"),
        ("item_charredcogwheel", "Charred cogwheel", "Verkohltes Zahnrad"), ("item_linenthread", "Linen thread", "Leinengarn"),
        ("item_nornthread", "Norn thread", "Nornengarn"), ("item_leatherscraps", "Leather scraps", "Lederfetzen"),
        ("item_deerhide", "Deer hide", "Hirschleder"), ("item_gemstone_green", "Jade", "Jade"),
        ("item_carrotseeds", "Carrot seeds", "Karottensamen"), ("item_carrot", "Carrot", "Karotte"),
        ("item_turnipseeds", "Turnip seeds", "Rübensamen"), ("item_turnip", "Turnip", "Rübe"),
        ("item_onionseeds", "Onion seeds", "Zwiebelsamen"), ("item_onion", "Onion", "Zwiebel"),
        ("item_barley", "Barley", "Gerste"), ("item_flax", "Flax", "Flachs"),
        ("item_raspberries", "Raspberries", "Himbeeren"), ("item_blueberries", "Blueberries", "Blaubeeren"),
        ("item_cloudberries", "Cloudberries", "Moltebeeren"), ("item_mushroomcommon", "Mushroom", "Pilz"),
        ("item_dandelion", "Dandelion", "Löwenzahn"), ("item_royaljelly", "Royal jelly", "Gelée royale"),
        ("item_yggdrasilporridge", "Yggdrasil porridge", "Yggdrasilbrei"), ("item_seekeraspic", "Seeker aspic", "Suchersülze"),
        ("item_magicallystuffedmushroom", "Stuffed mushroom", "Gefüllter Pilz"),
        ("item_hammer", "Hammer", "Hammer"), ("item_cultivator", "Cultivator", "Kultivator"),
        ("item_beltstrength", "Megingjord", "Megingjord"), ("item_staffgreenroots", "Staff of the wild", "Stab der Wildnis"),
        ("se_megingjord", "Megingjord", "Megingjord"), ("se_megingjord_set", "Strength of the belt", "Stärke des Gürtels"),
        ("piece_workbench", "Workbench", "Werkbank"), ("piece_forge", "Forge", "Schmiede"),
        ("piece_blackforge", "Black forge", "Schwarzschmiede"), ("piece_artisanstation", "Artisan table", "Handwerkstisch"),
        ("piece_stonecutter", "Stonecutter", "Steinmetzbank"), ("piece_cauldron", "Cauldron", "Kessel"),
        ("piece_magetable", "Galdr table", "Galdrtisch"), ("piece_cart", "Cart", "Karren"), ("piece_chest", "Chest", "Truhe"),
        ("piece_cultivate", "Cultivate", "Umgraben"), ("piece_guardstone", "Ward", "Schutzstein"),
        ("piece_woodbeam", "Wood beam", "Holzbalken"), ("piece_darkwoodbeam", "Dark wood beam", "Dunkelholzbalken"),
        ("piece_irongrate", "Iron grate", "Eisengitter"), ("piece_dvergr_metal_wall", "Dvergr metal wall", "Dvergr-Metallwand")
    };
}
