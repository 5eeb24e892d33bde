/*
 * Describes one audio-visual step of a skill: an event kind, the point in the skill's flow where
 * it runs, a blocking flag and free string arguments. Newtonsoft builds instances through the JSON
 * constructor from saved fields. Clone gives each copy its own argument array, so editing one
 * event's arguments never touches another's.
 */
using Newtonsoft.Json;
using Mitevel.Basics;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    [System.Serializable]
    public class SkillAudioVisualEvent
    {
        public enum SkillAVEType { aveoEvent, swapSkin, displayVfx, playSfx, wait }
        public enum SkillAVETime { skillAnnouncement, skillAnimStart, skillCast, delayedSkillPrep }

        public SkillAVEType type;
        public SkillAVETime time;
        public bool blocking;
        public string[] stringParams;

        public SkillAudioVisualEvent Clone()
        {
            // A null stringParams becomes an empty array here, so a clone never carries null even
            // when the original does.
            string[] newStrs = new string[stringParams?.Length ?? 0];
            if (stringParams != null)
            {
                for (int i = 0; i < stringParams.Length; i++)
                {
                    newStrs[i] = stringParams[i];
                }
            }
            SkillAudioVisualEvent sAVE = new SkillAudioVisualEvent(type, time, blocking, newStrs);
            return sAVE;
        }

        [JsonConstructor]
        public SkillAudioVisualEvent(SkillAVEType type, SkillAVETime time, bool blocking, string[] stringParams)
        {
            this.type = type;
            this.time = time;
            this.blocking = blocking;
            this.stringParams = stringParams;
        }

        /// <summary>
        /// Defaults: the first kind and first timing of each enum, non-blocking, and a null
        /// argument array that Clone tolerates.
        /// </summary>
        public SkillAudioVisualEvent()
        {
            type = SkillAVEType.aveoEvent;
            time = SkillAVETime.skillAnnouncement;
            blocking = false;
            stringParams = null;
        }
    }
}
