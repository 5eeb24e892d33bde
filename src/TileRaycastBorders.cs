/*
 * Outlines a set of tiles by drawing only the sides a tile shares with no other tile of the set,
 * so the lines trace the outer border and any holes. Display draws these lines through the line
 * rendering manager and keeps their ids. Release hides every line drawn since the last Release and
 * forgets the ids.
 */
using System.Collections.Generic;
using UnityEngine;
using Basics = Mitevel.Basics;

/// <summary>
/// (CLIENT) Handles the display of the transposable's skill casting preview
/// </summary>
public class TileRaycastBorders
{
   private LineRenderingManager _lineRenderingManager;
   
   /// Per instance variables
   // Internal references
   private List<int> _lineRenderingIndex = new List<int>();
   
   #region Public methods

   public TileRaycastBorders(LineRenderingManager lineRenderingManager)
   {
      _lineRenderingManager = lineRenderingManager;
   }

   /// <summary>
   /// A null or empty override falls back to the skill cast border style. New lines add to any
   /// still shown from earlier Display calls until Release runs.
   /// </summary>
   public void Display(List<Basics.Position2D> tilesInRange, string lineRenderingIdOverride = "")
   {
      if (string.IsNullOrEmpty(lineRenderingIdOverride))
      {
         lineRenderingIdOverride = LineRenderingManager.SKILL_CAST_BORDER;
      }
      
      // For each position in tile
      foreach (Basics.Position2D pos in tilesInRange)
      {
         // Display raycast borders on it
         DetermineBorders(pos, tilesInRange, lineRenderingIdOverride);
      }
   }

   #endregion

  
   /// <summary>
   /// Draws one side for each of the four neighbours missing from the set. For example, tiles (0,0)
   /// and (1,0) give six sides, because their shared side is skipped. Each check scans the whole
   /// list.
   /// </summary>
   private void DetermineBorders(Basics.Position2D tilePosition, List<Basics.Position2D> tilesInRange, string lineRenderingId)
   {
      // Determining surrounding tiles
      Basics.Position2D topTilePos = new Basics.Position2D(tilePosition.x, tilePosition.y + 1);
      Basics.Position2D bottomTilePos = new Basics.Position2D(tilePosition.x, tilePosition.y - 1);
      Basics.Position2D rightTilePos = new Basics.Position2D(tilePosition.x + 1, tilePosition.y);
      Basics.Position2D leftTilePos = new Basics.Position2D(tilePosition.x - 1, tilePosition.y);
                  
      // Determining clockwise corners 
      Vector2 cornerA = IsometricWorldManager.Instance.GetTileCornerCoordinates(tilePosition, IsometricWorldManager.TileCorner.TOP_LEFT);
      Vector2 cornerB = IsometricWorldManager.Instance.GetTileCornerCoordinates(tilePosition, IsometricWorldManager.TileCorner.TOP_RIGHT);
      Vector2 cornerC = IsometricWorldManager.Instance.GetTileCornerCoordinates(tilePosition, IsometricWorldManager.TileCorner.BOTTOM_RIGHT);
      Vector2 cornerD = IsometricWorldManager.Instance.GetTileCornerCoordinates(tilePosition, IsometricWorldManager.TileCorner.BOTTOM_LEFT);
      
      // If it doesn't have a top tile
      if (!tilesInRange.Contains(topTilePos))
      {
         // The top neighbour (y + 1) maps to the side between the top-left and top-right corners,
         // and the other sides pair corners the same way.
         _lineRenderingIndex.Add(_lineRenderingManager.DisplayLine(new List<Vector2> {cornerA, cornerB}, lineRenderingId));
      }
      
      // Determining where we need to draw lines
      if (!tilesInRange.Contains(bottomTilePos))
      {
         _lineRenderingIndex.Add(_lineRenderingManager.DisplayLine(new List<Vector2> {cornerC, cornerD}, lineRenderingId));
      }

      if (!tilesInRange.Contains(rightTilePos))
      {
         _lineRenderingIndex.Add(_lineRenderingManager.DisplayLine(new List<Vector2> {cornerB, cornerC}, lineRenderingId));
      }

      if (!tilesInRange.Contains(leftTilePos))
      {
         _lineRenderingIndex.Add(_lineRenderingManager.DisplayLine(new List<Vector2> {cornerA, cornerD}, lineRenderingId));
      }
   }

   public void Release()
   {
      foreach (int id in _lineRenderingIndex)
      {
         _lineRenderingManager.HideLine(id);
      }
      
      // Clearing the ids stops a later Release from hiding the same lines again.
      _lineRenderingIndex.Clear();
   }
}
