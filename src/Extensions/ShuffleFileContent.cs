/*
 * Reorders a byte array with a key-seeded Fisher–Yates shuffle and reverses it. GetShuffleFactor
 * draws one swap index per step, which Shuffle replays forwards and DeShuffle backwards, so both
 * need the same key.
 */
using System;

namespace api.Extensions;
public static class ShuffleFileContent {

    public static int[] GetShuffleFactor(int size, int key) {
        // For size 3 this holds two entries: the first, for i = 2, lies in 0..2, and the second,
        // for i = 1, lies in 0..1. Size 0 or 1 gives an empty array.
        var swapIndices = new int[Math.Max(size - 1, 0)];
        var generator = new Random(key);
        // Start at n-1, runs N-1 times.
        for (int i = size - 1; i > 0; i--) {
            int swapIndex = generator.Next(i + 1);
            swapIndices[size - 1 - i] = swapIndex;
        }
        return swapIndices;
    }

    public static byte[] Shuffle(this byte[] toShuffle, int key) {
        int size = toShuffle.Length;
        // No copy is made, so the caller's array is rearranged in place and returned.
        byte[] shuffled = toShuffle;
        var shuffleFactor = GetShuffleFactor(size, key);
        // Start at n-1, runs N-1 times.
        for (int i = size - 1; i > 0; i--) {
            int otherIndex = shuffleFactor[size - 1 - i];
            // Swap elements.
            byte element = shuffled[i];
            shuffled[i] = shuffled[otherIndex];
            shuffled[otherIndex] = element;
        }
        return shuffled;
    }

    public static byte[] DeShuffle(this byte[] shuffled, int key) {
        int size = shuffled.Length;
        byte[] deShuffled = shuffled;
        var shuffleFactor = GetShuffleFactor(size, key);
        // Replays the swaps in reverse order, and since each swap undoes itself, this restores the
        // original order.
        for (int i = 1; i < size; i++) {
            int otherIndex = shuffleFactor[size - i - 1];
            // Swap elements.
            byte element = deShuffled[i];
            deShuffled[i] = deShuffled[otherIndex];
            deShuffled[otherIndex] = element;
        }
        return deShuffled;
    }

}
