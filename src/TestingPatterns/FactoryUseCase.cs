/*
 * Resource.CreateResource maps 0 to Stone, 1 to Wood and any other int to null; TestFactory draws
 * from UnityEngine.Random.Range(0, 2), whose upper bound is exclusive for ints, so only 0 or 1
 * arrive and the list gets one Stone or Wood.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TestingPatterns
{
    public abstract class Resource
    {
        public static Resource CreateResource(int type)
        {
            switch (type)
            {
                case 0: return new Stone();
                case 1: return new Wood();
                default: return null;
            }
        }
    }
    public class Stone : Resource { }
    public class Wood : Resource { }
    public class FactoryUseCase
    {
        public void TestFactory()
        {
            List<Resource> resources = new List<Resource>();
            int rand = UnityEngine.Random.Range(0, 2);
            resources.Add(Resource.CreateResource(rand));
        }
    }
}
