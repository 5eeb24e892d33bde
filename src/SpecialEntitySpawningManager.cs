using System.Collections.Generic;
using Mitevel.Transposition;

/// <summary>
/// (Client) Recovers special entities to display them instead of spawning new ones
/// </summary>
public class SpecialEntitySpawningManager
{
      #region Private Fields

      /// <summary>
      /// Special entities recovered from view cache
      /// </summary>
      private Dictionary<string, TranspositionEntity> _specialEntities;

      #endregion

      #region Interface methods

      /// <summary>
      /// Caches a special entity under its id
      /// </summary>
      public void CacheSpecialEntity(TranspositionEntity entity)
      {
            // Create dictionary if it doesn't exist
            if (_specialEntities == null)
            {
                // Created on first use, so the get and remove methods also handle a null
                // dictionary.
                _specialEntities = new Dictionary<string, TranspositionEntity>();
            }

            // Throws if an entity with the same id is already cached.
            _specialEntities.Add(entity.Id, entity);
      }
      
      /// <summary>
      /// Remove a special entity from cache
      /// </summary>
      public void RemoveSpecialEntity(string id)
      {
            // Ignore if entity or dict is null
            if(_specialEntities == null || !_specialEntities.ContainsKey(id))
            {
                return;
            }

            _specialEntities.Remove(id);
      }
      
      /// <summary>
      /// Returns entity cached or not under the given server id
      /// </summary>
      public TranspositionEntity GetSpecialEntity(string id)
      {
            // Returns null for unknown ids and before anything has been cached.
            if(_specialEntities == null || !_specialEntities.ContainsKey(id))
            {
                  return null;
            }

            return _specialEntities[id];
      }

      #endregion
}
