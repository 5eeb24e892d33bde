/*
 * Gathers string constants whose type fits the tag parameter of ISubject.Notify,
 * IObserver.ReceiveNotification and ICallbackSubject.CallbackNotify. A listener comparing tags by
 * string equality depends on the text, not the constant's name, and several names differ from
 * their text. Being const, each value is copied into the code that uses it at compile time, so
 * changing one needs every user recompiled. No two values here share text; keep it that way, as a
 * listener matching on text could not tell them apart.
 */
using UnityEngine;

public static class ObserverEvent
{
    /// <summary>
    /// Each _WITH_ or _AFTER_ variant below is a separate string, so under string equality
    /// OPENED_PATIENTS_MENU does not match OPENED_PATIENTS_MENU_WITH_PATIENTS_LIST.
    /// </summary>
    public const string OPENED_MENU = "Opened menu";
    public const string OPENED_NS_MENU = "Opened neural shaping menu";
    /// <summary>
    /// Internal, unlike its neighbours, so only code in this assembly can name it, though its text
    /// can still be compared anywhere.
    /// </summary>
    internal const string OPENED_NS_MENU_AFTER_SECOND_PATIENT = "Opened neural shaping menu after patient 2";
    public const string OPENED_NS_SUBMENU = "Opened neural shaping submenu";
    public const string OPENED_GEAR_MENU = "Opened gear menu";
    public const string OPENED_GEAR_SUBMENU = "Opened gear submenu";
    public const string OPENED_PATIENTS_MENU = "Opened patients menu";
    public const string OPENED_PATIENTS_MENU_WITH_PATIENTS_LIST = "Opened patients menu with patients list";
    /// <summary>
    /// These four patients-menu variants are internal, while the patients-list variant above is
    /// public.
    /// </summary>
    internal const string OPENED_PATIENTS_MENU_WITH_RARE_PATIENT = "Opened patients menu with rare patient";
    internal const string OPENED_PATIENTS_MENU_WITH_UNIQUE_PATIENT = "Opened patients menu with unique patient";
    internal const string OPENED_PATIENTS_MENU_WITH_UNIQUE_PATIENT_OPTIONAL = "Opened patients menu with optional unique patient";
    internal const string OPENED_PATIENTS_MENU_WITH_NEW_BIOME = "Opened patients menu with new biome";
    public const string OPENED_MIND_TREE_MENU = "Opened mind tree menu";
    public const string OPENED_SHOP_MENU = "Opened shop menu";
    public const string OPENED_MAP_MENU = "Opened map menu";
    public const string OPENED_MAP_MENU_WITH_VISSERCT = "Opened map menu with visserct";
    public const string OPENED_MAP_MENU_WITH_BROADCAST = "Opened map menu with broadcast";
    public const string OPENED_LOG_MENU = "Opened log menu";
    public const string OPENED_SKILLS_SUBMENU = "Opened skills submenu";
    public const string OPENED_SKILLSET_PANEL = "Opened skillset panel";
    public const string OPENED_SYNAPSE_TAB = "Opened synapse tab";
    public const string OPENED_SYNAPSE_COLLECTION = "Opened synapse collection";
    /// <summary>
    /// The forge, skills and gear variants in this run are all internal.
    /// </summary>
    internal const string OPENED_NEURAL_FORGE_WITH_SUMMON_FORM = "Opened forge with summon form";
    internal const string OPENED_NEURAL_FORGE_WITH_RARE_SYNAPSE = "Opened forge with rare synapse";
    internal const string OPENED_NEURAL_FORGE_WITH_FUSION = "Opened forge with fusion";
    internal const string OPENED_SKILLS_WITH_SKILLSETS = "Opened skills with skillsets";
    internal const string OPENED_GEAR_WITH_ALTER = "Opened gear with alter";
    
    /// <summary>
    /// CLOSED_MENU is a single tag with no per-menu variant, unlike the OPENED_ series.
    /// </summary>
    public const string CLOSED_MENU = "Closed menu";
    /// <summary>
    /// The text reads Enter rather than Entered, as does ENTERED_COMBAT_ROOM_TRANSPO_4, while
    /// ENTERED_COMBAT_ROOM_POST_FADE_IN further down uses Entered.
    /// </summary>
    public const string ENTERED_COMBAT_ROOM = "Enter combat room";
    public const string ENTERED_COMBAT_ROOM_TRANSPO_4 = "Enter combat room transpo 4";
    public const string DELAYED_AOE_SKILL = "Delayed aoe";
    public const string DELAYED_AOE_SKILL_ABANDON = "Delayed aoe abandon";
    public const string DELAYED_SINGLE_TARGET_SKILL = "Delayed single target";

    public const string ENEMY_SKILL_CAST = "Enemy skill cast";
    public const string ENEMY_STOCKPILE = "Enemy stockpile";

    public const string CRAFTED_SKILL = "Crafted skill";
    public const string FORGE_BUTTON = "Clicked forge button";
    public const string PREVIEWED_SKILL = "Previewed skill";
    /// <summary>
    /// PREVIEWED_SKILL_2 differs from PREVIEWED_SKILL only by a trailing " 2", so string equality
    /// treats them as unrelated; the same holds for ENTERED_TRANSPOSITION_2, the INNAR series and
    /// NEURAL_FORGE_TIPS.
    /// </summary>
    public const string PREVIEWED_SKILL_2 = "Previewed skill 2";
    public const string EQUIPPED_GEAR = "Equipped gear";
    public const string EQUIPPED_SKILL = "Equipped skill";
    public const string EQUIPPED_5_SKILLS = "Equipped 5 skills";
    /// <summary>
    /// START_TRANSPOSITION and ENTERED_TRANSPOSITION are distinct tags, and the depth and enhance
    /// variants below are each their own string too.
    /// </summary>
    public const string START_TRANSPOSITION = "Start transposition";
    public const string ENTERED_TRANSPOSITION = "Entered transposition";
    public const string ENTERED_TRANSPOSITION_2 = "Entered transposition 2";
    public const string ENTERED_TRANSPOSITION_WITH_DEPTH_2 = "Entered transposition with depth 2";
    public const string ENTERED_TRANSPOSITION_WITH_DEPTH_3 = "Entered transposition with depth 3";
    public const string ENTERED_TRANSPOSITION_WITH_ENHANCE = "Entered transposition with enhance";

    public const string EIRIS_DISCONNECTION = "Eiris disconnection";
    public const string EIRIS_FINAL_DEATH = "Eiris final death";
    public const string EIRIS_RESURRECTED = "Eiris resurrected";

    public const string ENEMY_DISABLED = "Disabled enemy";
    public const string ENEMY_PASSIVE_EFFECT = "Enemy passive effect";
    public const string EARNED_AWARENESS = "Earned awareness";
    public const string FOUND_RARE_ROOM = "Found rare room";
    public const string FOUND_LOCKED_CHEST = "Found locked chest";
    public const string FOUND_ARENA_ROOM = "Found arena room";
    public const string EFFECT_APPLIED_TO_EIRIS = "Effect applied to Eiris";
    public const string MEMORIES_FADE_OUT = "Memories fade out";
    public const string MEMORIES_SPAWN = "Memories spawn";
    public const string ENTITY_FIRST_ENCOUNTER = "Entity first encounter";
    public const string FOUND_MEMORY = "Found memory";
    public const string FOUND_MEMORY_WARDEN = "Found memory warden";
    public const string FOUND_UNSTABLE_MEMORY = "Found unstable memory";
    public const string FOUND_BAD_THOUGHT = "Found bad thought";
    public const string INSTABILITY_UP = "Instability up";
    public const string INSTABILITY_DOWN = "Instability down";
    public const string INNAR = "Innar";
    public const string INNAR_2 = "Innar 2";
    public const string INNAR_3 = "Innar 3";
    public const string OBTAINED_FIRST_GEAR_BACK_TO_HUB = "Obtained first gear back to hub";
    /// <summary>
    /// The text ends with "menu open", not "on menu open" as the name reads.
    /// </summary>
    public const string OBTAINED_FIRST_GEAR_ON_MENU_OPEN = "Obtained first gear menu open";
    public const string OBTAINED_ITEM = "Obtained item";
    public const string ROT_DIED = "Rot died";
    public const string END_TURN_POST_TUTORIAL = "End turn post tutorial";
    public const string VICTORY_MENU_PATIENT_PANEL = "Victory menu patient panel";
    public const string SAVED_SKILLSET = "Saved skillset";
    public const string EDIT_SKILL_FROM_FORGE = "Edit skill from forge";
    public const string SLOTTED_SYNAPSE_TYPE = "Slotted synapse type";
    public const string SLOTTED_SYNAPSE = "Slotted synapse";
    public const string VICTORY_MENU_SHOW_MEMORIES = "Victory menu show memories";
    public const string CLOSED_FORGED_SKILL = "Closed forged skill";
    public const string ENTERED_COMBAT_WHILE_CONCEALED = "Entered combat while concealed";
    public const string HOVERED_ENTITY = "Hovered entity";
    public const string CLICKED_MIND_TREE_EXPERIENCE = "Clicked mind tree experience";
    public const string SAW_TILE_EFFECT = "Saw tile effect";
    public const string ENTERED_EXPLORE_ROOM = "Entered explore room";
    public const string FAILURE_MENU = "Failure menu";
    public const string OBJECTIVE_COMPLETE_WITH_STAY = "Objective complete with stay";
    public const string CHOSE_TO_STAY = "Chose to stay";
    public const string TRAVEL_TO_AREA = "Travel to area";
    public const string FOUND_INVISIBLE_ENEMY = "Found invisible enemy";
    public const string SUMMONED_ALLY = "Summoned ally";
    /// <summary>
    /// Name and text diverge here: FOUND_RARE_ENEMY is just "Rare enemy" and FOUND_MIMIC is just
    /// "Mimic".
    /// </summary>
    public const string FOUND_RARE_ENEMY = "Rare enemy";
    public const string FOUND_MIMIC = "Mimic";
    public const string PRESERVE_MEMORIES_OBJECTIVE = "Preserve memories objective";
    public const string NEURAL_FORGE_TIPS_1 = "Neural forge tips 1";
    public const string NEURAL_FORGE_TIPS_2 = "Neural forge tips 2";

    public const string SANITY_BOND = "Sanity bond";
    public const string INTERACTED_WITH_ENTITY = "Interacted with entity";
    public const string PRESERVED_MEMORY = "Preserved memory";
    public const string REACHED_COMMITMENT_THRESHOLD = "Reached commitment threshold";
    public const string ENTITY_DIED = "Entity died";
    public const string EXITED_ROOM = "Exited room";
    public const string ENTERED_NEW_ROOM = "Entered new room";
    /// <summary>
    /// PRE_PULSE and POST_PULSE are separate tags, and each POST_PULSE variant with a TRANSPO
    /// suffix is a further separate string.
    /// </summary>
    public const string ROOM_COMPLETED_PRE_PULSE = "Room completed pre pulse";
    public const string ROOM_COMPLETED_POST_PULSE = "Room completed post pulse";
    public const string ROOM_COMPLETED_POST_PULSE_TRANSPO_2 = "Room completed post pulse transpo 2";
    public const string EXPLORE_ROOM_COMPLETED_POST_PULSE_TRANSPO_3 = "Explore room completed post pulse transpo 3";
    /// <summary>
    /// The text starts with "Post pulse transpo", unlike the "Room completed" prefix of its
    /// neighbours.
    /// </summary>
    public const string ROOM_COMPLETED_POST_PULSE_CHOSE_TO_STAY = "Post pulse transpo chose to stay";
    /// <summary>
    /// The text abbreviates damage to dmg, and EIRIS_MOVED_ONE below uses the digit 1.
    /// </summary>
    public const string EIRIS_DAMAGE_TAKEN = "Eiris dmg taken";
    public const string EIRIS_MOVED_ONE = "Eiris moved 1";
    public const string SUCCESSFULLY_TRANSPOSED_PATIENT = "Successfully transposed patient";
    public const string REACHED_REPUTATION_IN_AREA = "Reached reputation in area";
    public const string REACHED_AREA = "Reached area";
    public const string BACK_FROM_TRANSPO = "Back from transpo";

    public const string DIED_AGAINST_ENTITY = "Died against entity";
    public const string ENCOUNTERED_PATIENT = "Encountered patient";
    /// <summary>
    /// TRIGGERED_GAME_EVENT's text is only "Game event".
    /// </summary>
    public const string TRIGGERED_GAME_EVENT = "Game event";
    public const string PLAYER_START_TURN = "Player start turn";
    public const string PLAYER_END_TURN = "Player end turn";
    public const string PLAYER_CAST_SKILL = "Player cast skill";
    /// <summary>
    /// PLAYER_CASTED_ACTION is "Player casted action" while PLAYER_PRECAST_ACTION is "Player cast
    /// action"; the two differ by one word, and the precast text has no "pre".
    /// </summary>
    public const string PLAYER_CASTED_ACTION = "Player casted action";
    public const string PLAYER_PRECAST_ACTION = "Player cast action";
    public const string PLAYER_CAST_MOVEMENT = "Player cast movement";
    public const string PLAYER_CAST_INTERACTION = "Player cast interaction";
    public const string STEP_ON_TILE_EFFECT = "Step on tile effect";
    public const string ENTERED_COMBAT_ROOM_POST_FADE_IN = "Entered combat room post fade in";
    public const string UNLOCKED_SUBMENU = "Unlocked submenu";
    /// <summary>
    /// UNLOCKED_BROADCAST_SUBMENU is a separate string from UNLOCKED_SUBMENU, so matching the
    /// latter does not cover it.
    /// </summary>
    public const string UNLOCKED_BROADCAST_SUBMENU = "Unlocked broadcast submenu";
}
