/*
 * Sets up an abstract factory over skill effects: Factory declares two creation methods,
 * HarmfulEffectFactory and HelpfulEffectFactory each return a pair of concrete SkillEffect types,
 * and AbstractFactoryUseCase fills a two-element array through a Factory reference. Each
 * SkillEffect takes its id from a static counter, and each Apply override writes a log line naming
 * its kind and that id.
 */
using UnityEngine;


namespace TestingPatterns
{
    public abstract class SkillEffect
    {
        protected int id;
        /// <summary>
        /// totalID is shared by every SkillEffect subclass, so ids count up in creation order
        /// across kinds: a DamagingEffect then a DebuffingEffect get 0 and 1.
        /// </summary>
        protected static int totalID = 0;

        public virtual void Apply()
        {
        }

        public SkillEffect()
        {
            this.id = totalID++;
        }
    }

    public class DamagingEffect : SkillEffect
    {
        public override void Apply()
        {
            Debug.Log("DAMAGING " + this.id + ": Apply.");
        }
    }

    public class HealingEffect : SkillEffect
    {
        public override void Apply()
        {
            Debug.Log("HEALING " + this.id + ": Apply.");
        }
    }

    public class BuffingEffect : SkillEffect
    {
        public override void Apply()
        {
            Debug.Log("BUFFING " + this.id + ": Apply.");
        }
    }

    public class DebuffingEffect : SkillEffect
    {
        public override void Apply()
        {
            Debug.Log("DEBUFFING " + this.id + ": Apply.");
        }
    }

    public abstract class Factory
    {
        /// <summary>
        /// The base Factory returns null from both methods, so a subclass that overrides only one
        /// leaves the other yielding null.
        /// </summary>
        public virtual SkillEffect CreateSimpleEffect()
        {
            return null;
        }

        public virtual SkillEffect CreateComplexEffect()
        {
            return null;
        }
    }
    public class HarmfulEffectFactory : Factory
    {
        public override SkillEffect CreateSimpleEffect()
        {
            return new DamagingEffect();
        }
        public override SkillEffect CreateComplexEffect()
        {
            return new DebuffingEffect();
        }
    }
    public class HelpfulEffectFactory : Factory
    {
        public override SkillEffect CreateSimpleEffect()
        {
            return new HealingEffect();
        }

        public override SkillEffect CreateComplexEffect()
        {
            return new BuffingEffect();
        }
    }


    public class AbstractFactoryUseCase
    {
        public void AbstractFactoryTest()
        {
            SkillEffect[] skills = new SkillEffect[2];
            Factory f;
            f = new HarmfulEffectFactory();

            skills[0] = f.CreateSimpleEffect();
            skills[1] = f.CreateComplexEffect();
        }
    }
}
