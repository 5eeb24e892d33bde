using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Debugging;

/// <summary>
/// One timed group of positions that show a skill's VFX together.
/// </summary>
public class SkillCastWave
{
      #region Public Fields

      /// <summary>
      /// Delay that will come before this wave
      /// </summary>
      public float actualPreWaveDelay;
      
      /// <summary>
      /// Multiplier applied to base delay for pre-wave delay
      /// </summary>
      public float preWaveDelayMultiplier;

      /// <summary>
      /// Delay between each position in the wave
      /// </summary>
      public float delayBetweenEachPos;
      
      /// <summary>
      /// Delay to be applied before effect is really displayed (so that gameplay is in sync with graphics)
      /// </summary>
      public float delayBeforeEffectApplication;

      /// <summary>
      /// Positions in affected for that wave
      /// </summary>
      public List<Position2D> wavePositions;
      #endregion

      #region Interface methods

      public void AddPosition(Position2D pos)
      {
            wavePositions.Add(pos);
      }
      
      public void AddPositions(List<Position2D> positions)
      {
         foreach(Position2D pos in positions)
         {
            wavePositions.Add(pos);
         }
      }

      #endregion

      #region Accessors

      /// <summary>
      /// Keeps a reference to the given list. Positions added later change the caller's list too.
      /// </summary>
      public SkillCastWave(float preWaveDelayMultiplier, float delayBetweenEachPos, List<Position2D> wavePositions)
      {
            this.preWaveDelayMultiplier = preWaveDelayMultiplier;
            this.delayBetweenEachPos = delayBetweenEachPos;
            this.wavePositions = wavePositions;
      }

      public SkillCastWave(float preWaveDelayMultiplier, float delayBetweenEachPos)
      {
            this.preWaveDelayMultiplier = preWaveDelayMultiplier;
            this.delayBetweenEachPos = delayBetweenEachPos;
            this.wavePositions = new List<Position2D>();
      }
      
      /// <summary>
      /// Creates an empty cast wave
      /// </summary>
      public SkillCastWave()
      {
            // A multiplier of 1 waits one base delay before this wave.
            this.preWaveDelayMultiplier = 1;
            this.delayBetweenEachPos = 0;
            this.wavePositions = new List<Position2D>();
      }

      #endregion
}
