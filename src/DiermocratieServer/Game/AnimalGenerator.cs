/*
 * Builds the starting animals for a game. Each index cycles through the species table, gets a
 * colour from how many full rounds of species came before it, gets a random gender and hobby, and
 * is placed at a random point inside its species' box. The shuffled variant reorders that list and
 * renumbers the ids so they run 0..n-1 in the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiermocratieServer.Game
{
    public class AnimalGenerator
    {
        static readonly int NUM_COLORS = 6;
        static readonly Random RANDOM = new Random();
        static readonly List<(Species species, (int, int) xyMin, (int, int) xyMax)> SPECIES = new List<(Species, (int, int), (int, int))>()
        {
            (Species.koe, (-22, 6), (-12, 10)),
            (Species.kip, (23, -5), (26, 9)),
            (Species.schaap, (6, -14), (20, -8)),
            (Species.hond, (4, 22), (8, 26)),
            (Species.kat, (3, 0), (12, 3)),
        };
        private static readonly Gender[] GENDERS = Enum.GetValues(typeof(Gender)).Cast<Gender>().ToArray();
        private static readonly Hobby[] HOBBIES = Enum.GetValues(typeof(Hobby)).Cast<Hobby>().ToArray();

        public static List<AnimalData> GenerateAnimals(int numAnimals)
        {
            return Enumerable.Range(0, numAnimals).Select(i =>
            {
                // Index i picks species i % 5, and its colour counts full rounds. For example, i =
                // 7 gives schaap with colour (7 / 5) % 6 + 1 = 2, and colours wrap back to 1 at i
                // = 30.
                var (species, xyMin, xyMax) = SPECIES[i % SPECIES.Count];
                return new AnimalData
                {
                    animalId = i,
                    species = species,
                    color = (i / SPECIES.Count) % NUM_COLORS + 1,
                    gender = GENDERS[RANDOM.Next(0, GENDERS.Length)],
                    hobby = HOBBIES[RANDOM.Next(0, HOBBIES.Length)],
                    xCoord = RANDOM.Next(xyMin.Item1, xyMax.Item1),
                    yCoord = RANDOM.Next(xyMin.Item2, xyMax.Item2),
                    age = 0
                };
            }).ToList();
        }

        public static List<AnimalData> GenerateAnimalsRandomSort(int numAnimals)
        {
            // Ordering by a fresh random key shuffles the list, and Select then overwrites each
            // animalId with its new position.
            return GenerateAnimals(numAnimals).OrderBy(x => RANDOM.Next()).Select((v, i) =>
            {
                v.animalId = i;
                return v;
            }).ToList();
        }
    }
}
