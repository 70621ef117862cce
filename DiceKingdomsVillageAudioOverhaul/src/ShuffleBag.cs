/*
 * Returns indices below count in shuffled rounds, each index once per round, and a new round never
 * starts with the index just returned when count exceeds one. A different count restarts the bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiceKingdoms.VillageAudioOverhaul;

public sealed class ShuffleBag {
    private readonly Random random;
    private readonly Queue<int> remaining = new();
    private int last = -1;
    private int size = -1;
    public ShuffleBag(int? seed = null) => random = seed.HasValue ? new Random(seed.Value) : new Random();

    public int Next(int count) {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        if (size != count) { remaining.Clear(); size = count; last = -1; }
        if (remaining.Count == 0) {
            var values = Enumerable.Range(0, count).OrderBy(_ => random.Next()).ToArray();
            // Example: a round that ended with 2, followed by the order 2,0,1, becomes 0,2,1.
            if (count > 1 && values[0] == last) (values[0], values[1]) = (values[1], values[0]);
            foreach (var value in values) remaining.Enqueue(value);
        }
        last = remaining.Dequeue();
        return last;
    }
}
