/*
 * Covers the framework types the game is built on: Position2D as a value and dictionary key, the
 * modifier math in Attribute, how singletons are found or created, and CoroutineManager's nested
 * and broken coroutines. The coroutine and singleton tests clear EngineLoop first, so they start
 * with no scene objects and run frames only as they step them.
 */
using System.Collections;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.CustomTime;
using Mitevel.Utility;
using UnityEngine;
using Xunit;
using Attribute = Mitevel.Attribute;

public class FrameworkTests
{
	[Fact]
	public void EqualPositionsAreOneDictionaryKey()
	{
		Dictionary<Position2D, string> held = new Dictionary<Position2D, string> { { new Position2D(2, 3), "chest" } };

		// (1,1)+(1,2) builds a new (2,3) that finds the stored key, so equal positions must hash
		// and compare alike.
		Assert.Equal("chest", held[new Position2D(1, 1) + new Position2D(1, 2)]);
		Assert.True(new Position2D(2, 3) - new Position2D(2, 3) == Position2D.zero);
		// Comparing with null gives false instead of throwing.
		Assert.False(Position2D.invalid == null);
		// Manhattan distance from (0,0) to (2,3) is 2 + 3 = 5.
		Assert.Equal(5, GridUtility.GetManhattanDistance(new Position2D(0, 0), new Position2D(2, 3)));
		Assert.Contains(new Position2D(2, 4), new Position2D(2, 3).GetAdjacentPositions());
	}

	[Fact]
	public void APositionKeyedMapRoomSurvivesJson()
	{
		var room = new Mitevel.Transposition.MapEditor.MindMapRoomData();
		room.tileData[new Position2D(4, 1)] = new Mitevel.Transposition.MapEditor.MinimalRoomTileData();
		// Newtonsoft writes dictionary keys as strings, so the Position2D key has to come back
		// from its string form; the separate "at" value checks a Position2D written as a plain
		// value.
		string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { room, at = new Position2D(4, 1) });

		var read = Newtonsoft.Json.Linq.JObject.Parse(json);
		Assert.True(read["room"].ToObject<Mitevel.Transposition.MapEditor.MindMapRoomData>().tileData.ContainsKey(new Position2D(4, 1)));
		Assert.Equal(new Position2D(4, 1), read["at"].ToObject<Position2D>());
	}

	[Fact]
	public void ModifiersAddThenMultiplyAndJoinUnderTheirId()
	{
		Attribute hp = new Attribute(100);

		hp.AddAdditiveModifier("gear", 20, Attribute.RatioHandling.Reset, Attribute.AttributeMethod.STACK);
		hp.AddAdditiveModifier("gear", 10, Attribute.RatioHandling.Reset, Attribute.AttributeMethod.STACK);
		hp.AddAdditiveModifier("bonus", 5, Attribute.RatioHandling.Reset, Attribute.AttributeMethod.HIGHEST_VALUE);
		hp.AddAdditiveModifier("bonus", 2, Attribute.RatioHandling.Reset, Attribute.AttributeMethod.HIGHEST_VALUE);
		hp.AddMultiplicativeModifier("PowerLevel", 2f, Attribute.RatioHandling.Reset, Attribute.AttributeMethod.STACK);

		// Base 100 plus gear 20 + 10 stacked (30) plus bonus at its highest value (5, not 7) gives
		// 135, and the multiplier of 2 gives 270.
		Assert.Equal(270, hp.MaxValue);
		Assert.Equal(30, hp.GetAdditiveModifier("gear"));
		// A multiplicative modifier that isn't there reads as 1, the neutral factor.
		Assert.Equal(1f, hp.GetMultiplicativeModifier("absent"));

		hp.RemoveMultiplicativeModifier("PowerLevel", Attribute.RatioHandling.Reset);
		// Without the multiplier the max is back to 135, and Reset sets the current value to that
		// new max.
		Assert.Equal(135, hp.MaxValue);
		Assert.Equal(135, hp.CurrentValue);
	}

	[Theory]
	[InlineData(Attribute.RatioHandling.Reset, 200)]
	[InlineData(Attribute.RatioHandling.keepRatio, 100)]
	[InlineData(Attribute.RatioHandling.keepCurrentValue, 50)]
	[InlineData(Attribute.RatioHandling.Traditional, 150)]
	public void TheCurrentValueFollowsARaisedMaxAsAsked(Attribute.RatioHandling ratioHandling, long expectedCurrent)
	{
		// Each case raises the max from 100 to 200 with current at 50: Reset gives 200, keepRatio
		// keeps 50% (100), keepCurrentValue keeps 50, and Traditional adds the max's gain of 100
		// to the current value, giving 150.
		Attribute hp = new Attribute(100) { CurrentValue = 50 };

		hp.AddAdditiveModifier("gear", 100, ratioHandling, Attribute.AttributeMethod.STACK);

		Assert.Equal(expectedCurrent, hp.CurrentValue);
	}

	[Fact]
	public void SingletonIsTheSceneObjectElseACreatedOne()
	{
		EngineLoop.Clear();
		TimerManager existing = new GameObject("timers").AddComponent<TimerManager>();
		// An instance already in the scene is found and returned, through both the class's
		// Instance and the generic Singleton.
		Assert.Same(existing, TimerManager.Instance);
		Assert.Same(existing, Patterns.Singleton<TimerManager>.Instance);

		EngineLoop.Clear();
		// After the clear, no instance remains, so Instance creates a new one and returns that
		// same one afterwards.
		TimerManager created = TimerManager.Instance;
		Assert.NotNull(created);
		Assert.NotSame(existing, created);
		Assert.Same(created, TimerManager.Instance);
	}

	[Fact]
	public void ACalledCoroutineRunsOnTheLoopAndIsWaitedForOnce()
	{
		EngineLoop.Clear();
		List<string> steps = new List<string>();

		IEnumerator Inner()
		{
			steps.Add("inner start");
			yield return null;
			yield return null;
			steps.Add("inner end");
		}
		IEnumerator Outer()
		{
			yield return CoroutineManager.Instance.CallCoroutine(Inner());
			steps.Add("outer end");
		}

		CoroutineManager.Instance.CallCoroutine(Outer());
		// CallCoroutine runs the inner coroutine up to its first yield at once, before any frame
		// is stepped.
		Assert.Equal(new[] { "inner start" }, steps);

		// Outer waits on the handle CallCoroutine returned and resumes only after the inner
		// coroutine ends, so "outer end" comes once and after "inner end".
		EngineLoop.RunFrames(5);
		Assert.Equal(new[] { "inner start", "inner end", "outer end" }, steps);
	}

	[Fact]
	public void ABrokenCoroutineStopsAndStopsBeingWaitedFor()
	{
		EngineLoop.Clear();
		int ticks = 0;
		bool waiterDone = false;

		IEnumerator Forever()
		{
			while (true)
			{
				ticks++;
				yield return null;
			}
		}
		IEnumerator Waiter(IEnumerator handle)
		{
			yield return handle;
			waiterDone = true;
		}

		IEnumerator forever = CoroutineManager.Instance.CallCoroutine(Forever());
		CoroutineManager.Instance.CallCoroutine(Waiter(forever));
		EngineLoop.RunFrames(2);
		// After BreakCoroutine the tick count stays frozen while frames run, and the coroutine
		// waiting on the broken handle goes on and finishes.
		CoroutineManager.Instance.BreakCoroutine(forever);
		int ticksWhenBroken = ticks;
		EngineLoop.RunFrames(3);

		Assert.Equal(ticksWhenBroken, ticks);
		Assert.True(waiterDone);
	}
}
