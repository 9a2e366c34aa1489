/*
 * Compile-time game limits: planet count, population and bonus caps, and technology tree
 * dimensions.
 */
using UnityEngine;

public class GameConstants
{
    public const int NumPlanets = 6;
    public const int MaxPopulation = 14;

    public const int MaxBonuses = 16;

    public const int TechnoCategories = 4;
    public const int TechnoDepth = 12;
    public const int TechnoSectorsPerCategory = 7;
}
