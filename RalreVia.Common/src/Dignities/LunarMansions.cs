/*
 * Serves the text for one of 28 lunar mansions, chosen by a clamped 0-based index. Each mansion is
 * stored as a single pipe-delimited string, and its four fields are exposed as separate
 * properties. The string is split again on every property read, so the properties always reflect
 * the current index.
 */
using System;

namespace RalreVia.Common.Dignities;

public class LunarMansions
{
    /// <summary>
    /// One entry per mansion, in index order. Each entry needs four fields separated by '|', in the
    /// order read by mansionStarPicatrix, mansionStarArabic, mansionTitle and
    /// mansionInterpretation; a '|' inside a field would shift every later field.
    /// </summary>
    private static readonly string[] LunarMansionStrings =
    {
        "Alnath|Al Sharatain|The Two Signs|Conflicts, whirlwinds, quarrels. Favorable for business.",
        "Albotain|Al Butani|The Belly|Favorable for trade and the discovery of treasure. Unfavorable for sea journeys.",
        "Azoraya|Al Thuraya|The Swarm|Increases practical instinct. Favorable for sciences and for all who live outdoors. Unfavorable for marriage and travel by water.",
        "Aldebaran|Al Debaran|The Eye of God|Discord in conjugal or natal home. Favorable for work, manufacture and small trade. Unfavorable for real estate, building and mines.",
        "Almices|Al Hakah|A White Spot|Favorable for private rather than public life, also for studies and the second half of journeys. Unfavorable for collective enterprises and humanitarian works.",
        "Athaya|Al Hanach|The Scar|Financial losses during life, slow convalescences. Unfavorable for farm work.",
        "Aldirah|Al Dhira|The Seed or The Branch|Favorable for lovers, friendships, earnings and for healing. Unfavorable for law and justice.",
        "Annathra|Al Nathrah|The Nursery|Love and friendship begin in the course of travel.",
        "Atarf|Al Tarf|The Gaze|Native is affable and benevolent. Men: Favorable for marriage and force of personality. Women: Unfavorable for marriage and happiness.",
        "Algebha|Al Jabbah|The Forehead|Native is sensitive to the feelings of others. Favorable for studies, earnings, love and profession. Helps against enemies.",
        "Azobra|Al Zubrah|The Mane of the Lion|Favorable for trade and wealth, coming as a result of the efforts of others, marriage and travel. Unfavorable for health of women.",
        "Acarfa|Al Sarfah|The Changer of the Weather|Favorable for harvests, the sending of messages and employees. Unfavorable for seamen.",
        "Alahue|Al Awwa|The Barker|Native is benevolent and discerning, kindness hidden under gruff exterior. Favorable for travel.",
        "Azimech|Al Simac|The Unarmed|Favorable for sailors. Unfavorable for water journeys and first years of marriage.",
        "Argafra|Al Ghair|The Lid|Unfavorable, especially for family and other relationships and travel.",
        "Azubene|Al Jubana|The Claws|Favorable for stock-breeding, buying and selling of cattle, and speculations. Unfavorable for business, marriage and journeys.",
        "Alichil|Iktil Al Jabhah|The Dome of the Head|Native achieves a responsible position in society. Favorable for marriage and seamen.",
        "Alcalb|Al Kalb|The Heart|Favorable for exposing enemies and in times of war. Unfavorable for all other aspects, especially family.",
        "Exaula|Al Shaulah|The Sting|Favorable for hunting and personal ideas. Unfavorable for commerce and fixity of residence.",
        "Nahaym|Al Ras-Al Thuban|The Dragons Head|Favorable for love and success in life through own efforts and favors of women, also for free liaison not marriage. Involuntary change of residence.",
        "Elbelda|Al Baldah|The City or District|Native is imprudent and flighty. Favorable for healing after illness.",
        "Caadaldeba|Al Sad Al Dhabih|The Fortunate Assassin|Native has personal power. Unfavorable for marriage and money loans.",
        "Caaddebolach|Al Sad Al Bulah|The Fortunate Aviator|Favorable for doctors, soldiers and politicians. Unfavorable for marriage, children and contracts.",
        "Caadacohot|Al Sad Al Sud|The Wretched of the Wretched|Native has eventful but unlucky career. Unfavorable for administration of country or city.",
        "Caadalhacbia|Al Sad Al Ahbiyah|The Star of the Dungeons|Favorable for effects of medicine. Unfavorable for business affairs with women, and pregnancy.",
        "Almiquedam|Al Fargh Al Mukdim|The Upper Hole of the Flask|Favorable for marriage, agriculture, and buying and selling. Unfavorable for ocean journeys.",
        "Algarf almuehar|Al Fargh Al Thani|The Lower Hole of the Flask|Native has a love of the outdoors and bad luck or mismanagement of money. Favorable for marriage. Unfavorable for travel and real estate.",
        "Arrexhe|Al Batn Al Hut|The Belly of the Fish|Favorable for marriage happiness and business. Unfavorable for ill people. Native may be poor."
    };

    /// <summary>
    /// Starts at 0, which selects the first entry.
    /// </summary>
    private int _mansionIndex;

    public int mansionIndex
    {
        get => _mansionIndex;
        // Out-of-range values are pinned rather than rejected: 30 becomes 27 and -1 becomes 0.
        // This keeps the table lookup in itemAtIndex inside the 28 entries.
        set => _mansionIndex = Math.Clamp(value, 0, 27);
    }

    /// <summary>
    /// Fixed at 28 to match the table length rather than computed from the array, so the two must
    /// change together.
    /// </summary>
    public int count => 28;

    public string mansionStarPicatrix => itemAtIndex(0);
    public string mansionStarArabic => itemAtIndex(1);
    public string mansionTitle => itemAtIndex(2);
    public string mansionInterpretation => itemAtIndex(3);

    /// <summary>
    /// Returns the field at position index for the current mansion, or an empty string when the
    /// entry has no such field, for example field 3 of an entry with only three fields.
    /// </summary>
    private string itemAtIndex(int index)
    {
        string[] parts = LunarMansionStrings[_mansionIndex].Split('|');
        if (index < 0 || index >= parts.Length) return "";
        return parts[index];
    }
}
