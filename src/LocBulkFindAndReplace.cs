/*
 * Rewrites one text file in place so that colour-tagged game terms become link-tagged ones.
 * BulkFindAndReplace first rebuilds _replaceDict through InitializeDict. It then reads the whole
 * file into one string and applies every key-to-value pair with ordinal, case-sensitive
 * String.Replace, each pass working on the result of the one before. Finally it truncates the file
 * and writes the new text back. Nearly every key ends in a closing tag, so a term is linked only
 * where it sits directly before that tag.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class LocBulkFindAndReplace : MonoBehaviour
{
    /// <summary>
    /// Passed straight to FileStream, so a relative path resolves against the process working
    /// directory; while it is null, FileStream throws ArgumentNullException and nothing is read or
    /// written.
    /// </summary>
    [SerializeField] private string _filePath = null;
    /// <summary>
    /// The initial instance is replaced by InitializeDict on each run, so repeated calls never hit
    /// Add on a key left from an earlier run.
    /// </summary>
    private Dictionary<string, string> _replaceDict = new Dictionary<string, string>();


    #region Public Methods

    /// <summary>
    /// Because the replacements are plain substring swaps, a second run leaves already linked terms
    /// alone: 'Dash&lt;/color&gt;' becomes '&lt;link=...&gt;Dash&lt;/link&gt;&lt;/color&gt;', which
    /// no longer contains 'Dash&lt;/color&gt;'. Only the keys that start with a link tag or name a
    /// link id act on text an earlier run produced.
    /// </summary>
    public void BulkFindAndReplace()
    {
        // Building the dictionary first means a duplicate key throws ArgumentException from
        // Dictionary.Add before the file is opened, so the file stays untouched.
        InitializeDict();

        StreamReader reader = new StreamReader(new FileStream(_filePath, FileMode.Open, FileAccess.Read));
        // The whole text is held in memory and the reader is closed before the same path is
        // reopened with FileMode.Create, which truncates it.
        string fileText = reader.ReadToEnd();
        reader.Close();

        // Each pass replaces all occurrences of its key. Dictionary enumeration order is not part
        // of its contract, so the outcome stays the same whatever the order, as long as no
        // replacement value creates text that another key matches.
        foreach (KeyValuePair<string, string> kvp in _replaceDict)
        {
            // Example: 'Gain <color=#fff>Haste</color>' becomes 'Gain
            // <color=#fff><link=""effectDesc_Mspd up"">Haste</link></color>'. Keys are not
            // anchored at a word start, so 'root</color>' also matches the end of
            // 'Uproot</color>'.
            fileText = fileText.Replace(kvp.Key, kvp.Value);
        }

        // A StreamWriter over a bare stream writes UTF-8 without a byte order mark, while the
        // reader consumed any mark it found, so a file that began with one is saved without it.
        StreamWriter writer = new StreamWriter(new FileStream(_filePath, FileMode.Create, FileAccess.Write));
        writer.Write(fileText);
        writer.Close();
    }


    #endregion


    #region Local Methods

    /// <summary>
    /// Each value keeps the matched word and its closing tag but inserts a link opening before the
    /// word and a link close before the tag. The doubled quotes in the C# literals put two quote
    /// characters on each side of the link id in the output, as in link=""effectDesc_Dash"".
    /// Capitalised, lowercase and inflected forms each need their own entry because matching is
    /// exact and case-sensitive.
    /// </summary>
    private void InitializeDict()
    {
        _replaceDict = new Dictionary<string, string>();

        //DDO effects
        _replaceDict.Add("Dash</color>", "<link=\"\"effectDesc_Dash\"\">Dash</link></color>");
        // Needed besides the capitalised key because Replace is case-sensitive; 'Dashes' needs its
        // own key too, since 'Dash</color>' does not occur inside 'Dashes</color>'.
        _replaceDict.Add("dash</color>", "<link=\"\"effectDesc_Dash\"\">dash</link></color>");
        _replaceDict.Add("Dashes</color>", "<link=\"\"effectDesc_Dash\"\">Dashes</link></color>");
        _replaceDict.Add("dashes</color>", "<link=\"\"effectDesc_Dash\"\">dashes</link></color>");
        _replaceDict.Add("Forcefield</color>", "<link=\"\"effectDesc_Forcefield\"\">Forcefield</link></color>");
        _replaceDict.Add("Berserk</color>", "<link=\"\"effectDesc_Berserk\"\">Berserk</link></color>");
        _replaceDict.Add("Numb</color>", "<link=\"\"effectDesc_Numb\"\">Numb</link></color>");
        _replaceDict.Add("numb</color>", "<link=\"\"effectDesc_Numb\"\">numb</link></color>");
        _replaceDict.Add("Numbs</color>", "<link=\"\"effectDesc_Numb\"\">Numbs</link></color>");
        _replaceDict.Add("numbs</color>", "<link=\"\"effectDesc_Numb\"\">numbs</link></color>");
        _replaceDict.Add("Root</color>", "<link=\"\"effectDesc_Root\"\">Root</link></color>");
        _replaceDict.Add("root</color>", "<link=\"\"effectDesc_Root\"\">root</link></color>");
        _replaceDict.Add("Roots</color>", "<link=\"\"effectDesc_Root\"\">Roots</link></color>");
        _replaceDict.Add("roots</color>", "<link=\"\"effectDesc_Root\"\">roots</link></color>");
        // Multi-word terms are matched as a whole phrase. This key and the shorter 'Foul</color>'
        // further down do not overlap, because here 'Foul' is followed by a space rather than the
        // tag.
        _replaceDict.Add("Foul ground</color>", "<link=\"\"effectDesc_Foul ground\"\">Foul ground</link></color>");
        // The link id need not equal the shown word: both Swap forms and the 'Swapping positions'
        // phrase point to the Position swap id.
        _replaceDict.Add("Swap</color>", "<link=\"\"effectDesc_Position swap\"\">Swap</link></color>");
        _replaceDict.Add("swap</color>", "<link=\"\"effectDesc_Position swap\"\">swap</link></color>");
        _replaceDict.Add("Swapping positions</color>", "<link=\"\"effectDesc_Position swap\"\">Swapping positions</link></color>");
        _replaceDict.Add("swapping positions</color>", "<link=\"\"effectDesc_Position swap\"\">swapping positions</link></color>");
        _replaceDict.Add("Tenacious</color>", "<link=\"\"effectDesc_Tenacious\"\">Tenacious</link></color>");
        // All four expand forms share one id that names the tile effect rather than the verb.
        _replaceDict.Add("Expands</color>", "<link=\"\"effectDesc_Expand tile effect\"\">Expands</link></color>");
        _replaceDict.Add("expands</color>", "<link=\"\"effectDesc_Expand tile effect\"\">expands</link></color>");
        _replaceDict.Add("Expand</color>", "<link=\"\"effectDesc_Expand tile effect\"\">Expand</link></color>");
        _replaceDict.Add("expand</color>", "<link=\"\"effectDesc_Expand tile effect\"\">expand</link></color>");
        _replaceDict.Add("Darkness</color>", "<link=\"\"effectDesc_Darkness\"\">Darkness</link></color>");
        _replaceDict.Add("Flesh bond</color>", "<link=\"\"effectDesc_Flesh bond\"\">Flesh bond</link></color>");
        // Ablaze links to the fiery-ground trail id, and 'Foul' below links to the foul-ground
        // trail id, so the description shown differs from the visible word.
        _replaceDict.Add("Ablaze</color>", "<link=\"\"effectDesc_Trail fiery ground\"\">Ablaze</link></color>");
        // Unlike the other keys, this one ends in a bold close tag, so the link is placed inside a
        // bold span instead of a colour span.
        _replaceDict.Add("In phase 2</b>", "<link=\"\"effectDesc_Phase 2\"\">In phase 2</link></b>");
        // Abase, Fragilize and Wound link to the Poison, Fracture and Bleed ids, while the visible
        // word stays unchanged.
        _replaceDict.Add("Abase</color>", "<link=\"\"effectDesc_Poison\"\">Abase</link></color>");
        _replaceDict.Add("Foul</color>", "<link=\"\"effectDesc_Trail foul ground\"\">Foul</link></color>");
        _replaceDict.Add("Bear trap</color>", "<link=\"\"effectDesc_Bear trap\"\">Bear trap</link></color>");
        _replaceDict.Add("Bear traps</color>", "<link=\"\"effectDesc_Bear trap\"\">Bear traps</link></color>");
        _replaceDict.Add("Fragilize</color>", "<link=\"\"effectDesc_Fracture\"\">Fragilize</link></color>");
        _replaceDict.Add("Wound</color>", "<link=\"\"effectDesc_Bleed\"\">Wound</link></color>");
        _replaceDict.Add("Focus</color>", "<link=\"\"effectDesc_Focus\"\">Focus</link></color>");
        _replaceDict.Add("focus</color>", "<link=\"\"effectDesc_Focus\"\">focus</link></color>");
        _replaceDict.Add("Focused</color>", "<link=\"\"effectDesc_Focus\"\">Focused</link></color>");
        _replaceDict.Add("focused</color>", "<link=\"\"effectDesc_Focus\"\">focused</link></color>");
        _replaceDict.Add("Leap</color>", "<link=\"\"effectDesc_Leap\"\">Leap</link></color>");
        _replaceDict.Add("leap</color>", "<link=\"\"effectDesc_Leap\"\">leap</link></color>");
        _replaceDict.Add("Leaps</color>", "<link=\"\"effectDesc_Leap\"\">Leaps</link></color>");
        _replaceDict.Add("leaps</color>", "<link=\"\"effectDesc_Leap\"\">leaps</link></color>");
        _replaceDict.Add("Reflective</color>", "<link=\"\"effectDesc_Reflective\"\">Reflective</link></color>");

        //Generic stats
        _replaceDict.Add("Hit damage resistance up</color>", "<link=\"\"statDesc_HitDamageRes\"\">Hit resistance up</link></color>");
        // The long 'Hit damage resistance' wording in the line above and this shorter one both end
        // up showing 'Hit resistance up', so these entries also rewrite visible text rather than
        // only adding a link; the affliction pairs below follow the same pattern.
        _replaceDict.Add("Hit resistance up</color>", "<link=\"\"statDesc_HitDamageRes\"\">Hit resistance up</link></color>");
        _replaceDict.Add("Hit damage resistance down</color>", "<link=\"\"statDesc_HitDamageRes\"\">Hit resistance down</link></color>");
        _replaceDict.Add("Hit resistance down</color>", "<link=\"\"statDesc_HitDamageRes\"\">Hit resistance down</link></color>");
        _replaceDict.Add("Affliction damage resistance up</color>", "<link=\"\"statDesc_AfflictionDamageRes\"\">Affliction resistance up</link></color>");
        _replaceDict.Add("Affliction resistance up</color>", "<link=\"\"statDesc_AfflictionDamageRes\"\">Affliction resistance up</link></color>");
        _replaceDict.Add("Affliction damage resistance down</color>", "<link=\"\"statDesc_AfflictionDamageRes\"\">Affliction resistance down</link></color>");
        _replaceDict.Add("Affliction resistance down</color>", "<link=\"\"statDesc_AfflictionDamageRes\"\">Affliction resistance down</link></color>");
        // The whole phrase becomes the link text, not only the stat name inside it.
        _replaceDict.Add("Doubling their Hit damage</color>", "<link=\"\"statDesc_HitDamage\"\">Doubling their Hit damage</link></color>");
        _replaceDict.Add("Hit damage up</color>", "<link=\"\"statDesc_HitDamage\"\">Hit damage up</link></color>");
        _replaceDict.Add("Hit damage down</color>", "<link=\"\"statDesc_HitDamage\"\">Hit damage down</link></color>");
        _replaceDict.Add("Affliction damage buff</color>", "<link=\"\"statDesc_AfflictionDamage\"\">Affliction damage buff</link></color>");

        //MSPD effects
        _replaceDict.Add("Haste</color>", "<link=\"\"effectDesc_Mspd up\"\">Haste</link></color>");
        // The Haste and Slow forms link to the movement-speed up and down ids rather than to ids
        // named after the words.
        _replaceDict.Add("haste</color>", "<link=\"\"effectDesc_Mspd up\"\">haste</link></color>");
        _replaceDict.Add("Hasted</color>", "<link=\"\"effectDesc_Mspd up\"\">Hasted</link></color>");
        _replaceDict.Add("hasted</color>", "<link=\"\"effectDesc_Mspd up\"\">hasted</link></color>");
        _replaceDict.Add("Slow</color>", "<link=\"\"effectDesc_Mspd down\"\">Slow</link></color>");
        _replaceDict.Add("slow</color>", "<link=\"\"effectDesc_Mspd down\"\">slow</link></color>");
        _replaceDict.Add("Slowed</color>", "<link=\"\"effectDesc_Mspd down\"\">Slowed</link></color>");
        _replaceDict.Add("slowed</color>", "<link=\"\"effectDesc_Mspd down\"\">slowed</link></color>");

        //Generic effects
        _replaceDict.Add("Shield</color>", "<link=\"\"effectDesc_Shield\"\">Shield</link></color>");
        _replaceDict.Add("Heal</color>", "<link=\"\"effectDesc_Instant heal\"\">Heal</link></color>");
        _replaceDict.Add("heal</color>", "<link=\"\"effectDesc_Instant heal\"\">heal</link></color>");
        _replaceDict.Add("Heals</color>", "<link=\"\"effectDesc_Instant heal\"\">Heals</link></color>");
        _replaceDict.Add("heals</color>", "<link=\"\"effectDesc_Instant heal\"\">heals</link></color>");
        _replaceDict.Add("Healing</color>", "<link=\"\"effectDesc_Instant heal\"\">Healing</link></color>");
        _replaceDict.Add("healing</color>", "<link=\"\"effectDesc_Instant heal\"\">healing</link></color>");
        _replaceDict.Add("Cleanse</color>", "<link=\"\"effectDesc_Cleanse\"\">Cleanse</link></color>");
        _replaceDict.Add("cleanse</color>", "<link=\"\"effectDesc_Cleanse\"\">cleanse</link></color>");
        _replaceDict.Add("Cleanses</color>", "<link=\"\"effectDesc_Cleanse\"\">Cleanses</link></color>");
        _replaceDict.Add("cleanses</color>", "<link=\"\"effectDesc_Cleanse\"\">cleanses</link></color>");
        _replaceDict.Add("Cleansing</color>", "<link=\"\"effectDesc_Cleanse\"\">Cleansing</link></color>");
        _replaceDict.Add("cleansing</color>", "<link=\"\"effectDesc_Cleanse\"\">cleansing</link></color>");
        _replaceDict.Add("Soul bound</color>", "<link=\"\"effectDesc_Soul bound\"\">Soul bound</link></color>");
        _replaceDict.Add("Regen</color>", "<link=\"\"effectDesc_Regen\"\">Regen</link></color>");
        _replaceDict.Add("Silence</color>", "<link=\"\"effectDesc_Silence\"\">Silence</link></color>");
        _replaceDict.Add("silence</color>", "<link=\"\"effectDesc_Silence\"\">silence</link></color>");
        _replaceDict.Add("Silenced</color>", "<link=\"\"effectDesc_Silence\"\">Silenced</link></color>");
        _replaceDict.Add("silenced</color>", "<link=\"\"effectDesc_Silence\"\">silenced</link></color>");
        _replaceDict.Add("Silencing</color>", "<link=\"\"effectDesc_Silence\"\">Silencing</link></color>");
        _replaceDict.Add("silencing</color>", "<link=\"\"effectDesc_Silence\"\">silencing</link></color>");
        _replaceDict.Add("Impervious</color>", "<link=\"\"effectDesc_Impervious\"\">Impervious</link></color>");
        _replaceDict.Add("Unstable</color>", "<link=\"\"effectDesc_Unstable\"\">Unstable</link></color>");
        _replaceDict.Add("Awake</color>", "<link=\"\"effectDesc_Awake\"\">Awake</link></color>");
        _replaceDict.Add("Sanity bond</color>", "<link=\"\"effectDesc_Sanity bond\"\">Sanity bond</link></color>");
        // These four keys match text that is already linked and move it from the Swell id to the
        // Growth id, so they change nothing unless the file already contains Swell links.
        _replaceDict.Add("<link=\"\"effectDesc_Swell\"\">Swell</link></color>", "<link=\"\"effectDesc_Growth\"\">Swell</link></color>");
        _replaceDict.Add("<link=\"\"effectDesc_Swell\"\">swell</link></color>", "<link=\"\"effectDesc_Growth\"\">swell</link></color>");
        _replaceDict.Add("<link=\"\"effectDesc_Swell\"\">Swells</link></color>", "<link=\"\"effectDesc_Growth\"\">Swells</link></color>");
        _replaceDict.Add("<link=\"\"effectDesc_Swell\"\">swells</link></color>", "<link=\"\"effectDesc_Growth\"\">swells</link></color>");
        _replaceDict.Add("Invisible</color>", "<link=\"\"effectDesc_Invisible\"\">Invisible</link></color>");
        _replaceDict.Add("Carcass</color>", "<link=\"\"effectDesc_Carcass\"\">Carcass</link></color>");
        _replaceDict.Add("Tearpool</color>", "<link=\"\"effectDesc_Tearpool\"\">Tearpool</link></color>");
        _replaceDict.Add("Corruption</color>", "<link=\"\"effectDesc_Corruption\"\">Corruption</link></color>");
        _replaceDict.Add("Haze</color>", "<link=\"\"effectDesc_Haze\"\">Haze</link></color>");
        _replaceDict.Add("Clear water</color>", "<link=\"\"effectDesc_Clear water\"\">Clear water</link></color>");
        _replaceDict.Add("Teleport</color>", "<link=\"\"effectDesc_Teleport\"\">Teleport</link></color>");
        _replaceDict.Add("teleport</color>", "<link=\"\"effectDesc_Teleport\"\">teleport</link></color>");
        _replaceDict.Add("Teleports</color>", "<link=\"\"effectDesc_Teleport\"\">Teleports</link></color>");
        _replaceDict.Add("teleports</color>", "<link=\"\"effectDesc_Teleport\"\">teleports</link></color>");
        // Thorns and Thorned share the Thorned id, and the Intoxicate forms below share the Toxic
        // id.
        _replaceDict.Add("Thorns</color>", "<link=\"\"effectDesc_Thorned\"\">Thorns</link></color>");
        _replaceDict.Add("thorns</color>", "<link=\"\"effectDesc_Thorned\"\">thorns</link></color>");
        _replaceDict.Add("Thorned</color>", "<link=\"\"effectDesc_Thorned\"\">Thorned</link></color>");
        _replaceDict.Add("thorned</color>", "<link=\"\"effectDesc_Thorned\"\">thorned</link></color>");
        _replaceDict.Add("Intoxicate</color>", "<link=\"\"effectDesc_Toxic\"\">Intoxicate</link></color>");
        _replaceDict.Add("intoxicate</color>", "<link=\"\"effectDesc_Toxic\"\">intoxicate</link></color>");
        _replaceDict.Add("Intoxicates</color>", "<link=\"\"effectDesc_Toxic\"\">Intoxicates</link></color>");
        _replaceDict.Add("intoxicates</color>", "<link=\"\"effectDesc_Toxic\"\">intoxicates</link></color>");

        //Displacement
        _replaceDict.Add("effectDesc_Pull pull", "effectDesc_Push pull");
        // The entry just above renames an existing link id from effectDesc_Pull pull to
        // effectDesc_Push pull. As a result, push and pull words, whether newly linked here or
        // already linked in the file, all end on the same id.
        _replaceDict.Add("Push</color>", "<link=\"\"effectDesc_Push pull\"\">Push</link></color>");
        _replaceDict.Add("push</color>", "<link=\"\"effectDesc_Push pull\"\">push</link></color>");
        _replaceDict.Add("Pushes</color>", "<link=\"\"effectDesc_Push pull\"\">Pushes</link></color>");
        _replaceDict.Add("pushes</color>", "<link=\"\"effectDesc_Push pull\"\">pushes</link></color>");
        _replaceDict.Add("Pushing</color>", "<link=\"\"effectDesc_Push pull\"\">Pushing</link></color>");
        _replaceDict.Add("pushing</color>", "<link=\"\"effectDesc_Push pull\"\">pushing</link></color>");
        _replaceDict.Add("Pushed</color>", "<link=\"\"effectDesc_Push pull\"\">Pushed</link></color>");
        _replaceDict.Add("pushed</color>", "<link=\"\"effectDesc_Push pull\"\">pushed</link></color>");
        _replaceDict.Add("Pull</color>", "<link=\"\"effectDesc_Push pull\"\">Pull</link></color>");
        _replaceDict.Add("pull</color>", "<link=\"\"effectDesc_Push pull\"\">pull</link></color>");
        _replaceDict.Add("Pulls</color>", "<link=\"\"effectDesc_Push pull\"\">Pulls</link></color>");
        _replaceDict.Add("pulls</color>", "<link=\"\"effectDesc_Push pull\"\">pulls</link></color>");
        _replaceDict.Add("Pulling</color>", "<link=\"\"effectDesc_Push pull\"\">Pulling</link></color>");
        _replaceDict.Add("pulling</color>", "<link=\"\"effectDesc_Push pull\"\">pulling</link></color>");
        _replaceDict.Add("Pulled</color>", "<link=\"\"effectDesc_Push pull\"\">Pulled</link></color>");
        _replaceDict.Add("pulled</color>", "<link=\"\"effectDesc_Push pull\"\">pulled</link></color>");

        //Ability effects
        _replaceDict.Add("Fiery ground</color>", "<link=\"\"effectDesc_Fiery ground\"\">Fiery ground</link></color>");
        _replaceDict.Add("Fireproof</color>", "<link=\"\"effectDesc_Fireproof\"\">Fireproof</link></color>");

        //Damage types
        _replaceDict.Add("Pain damage</color>", "<link=\"\"damageTypeDesc_Base\"\">Pain damage</link></color>");
        // Pain, fear and grief damage all link to one shared base damage-type id, while pure
        // damage gets its own id.
        _replaceDict.Add("pain damage</color>", "<link=\"\"damageTypeDesc_Base\"\">pain damage</link></color>");
        _replaceDict.Add("Fear damage</color>", "<link=\"\"damageTypeDesc_Base\"\">Fear damage</link></color>");
        _replaceDict.Add("fear damage</color>", "<link=\"\"damageTypeDesc_Base\"\">fear damage</link></color>");
        _replaceDict.Add("Grief damage</color>", "<link=\"\"damageTypeDesc_Base\"\">Grief damage</link></color>");
        _replaceDict.Add("grief damage</color>", "<link=\"\"damageTypeDesc_Base\"\">grief damage</link></color>");
        _replaceDict.Add("Pure damage</color>", "<link=\"\"damageTypeDesc_Pure\"\">Pure damage</link></color>");
        _replaceDict.Add("pure damage</color>", "<link=\"\"damageTypeDesc_Pure\"\">pure damage</link></color>");
    }


    #endregion
}
