using System;
using System.IO;
using UnityEngine;
using Xunit;

public class FaultsTests
{
	[Fact]
	public void ASaveWrittenByTheGameIsReadBack()
	{
		// The calls GameState makes: the file name alone, which is runtime data in the save folder,
		// read back through the serializer's Int64 converter.
		string fileName = "faults_" + Guid.NewGuid().ToString("N") + ".json";
		GearData gear = new GearData { Id = "Gloves of test", type = GearType.Trinket, Quality = Quality.RARE, Value = 42, gloveAutoAttackRange = 3 };
		try
		{
			new JsonSerializer().SerializeToJson(gear, fileName);
			GearData read = new JsonSerializer().DeserializeFromJson<GearData>(fileName);

			Assert.Equal("Gloves of test", read.Id);
			Assert.Equal(GearType.Trinket, read.type);
			Assert.Equal(Quality.RARE, read.Quality);
			Assert.Equal(42, read.Value);
			Assert.Equal(3, read.gloveAutoAttackRange);
		}
		finally
		{
			File.Delete(Path.Combine(Application.persistentDataPath, fileName));
		}
	}
}
