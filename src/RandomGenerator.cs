/*
 * Hands out cryptographic random bytes from a shared 1024-byte pool, refilled from a lazily
 * created RandomNumberGenerator whenever it is used up. A request can span refills: from a fresh
 * start, 1500 bytes take the whole first pool and then 476 bytes of a new one, leaving 548 for the
 * next caller.
 */
using System;
using System.Security.Cryptography;

internal abstract class RandomGenerator {
    private const int PoolSize = 1024;  // pool size

    private static volatile RandomNumberGenerator _rng;
    private static byte[] _pool;
    private static int _available;

    private RandomGenerator() {
    }

    public static uint GetUInt32(byte[] buffer, int offset) {
        uint value = ((uint)buffer[offset] << 24) + ((uint)buffer[offset + 1] << 16) + ((uint)buffer[offset + 2] << 8) + buffer[offset + 3];
        return value;
    }

    public static void GetBytes(byte[] buffer, int offset, int count) {
        // Double-checked creation; _pool is allocated before _rng is published, so it exists
        // whenever _rng does.
        if (_rng == null) {
            lock (typeof(RandomGenerator)) {
                if (_rng == null) {
                    _pool = new byte[PoolSize];
                    _rng = RandomNumberGenerator.Create();
                }
            }
        }
        // Locking on the generator serializes every use of the shared static pool and counter.
        lock (_rng) {
            while (count > 0) {
                if (_available == 0) {
                    _rng.GetBytes(_pool);
                    _available = PoolSize;
                }
                int length = count;
                if (length > _available) {
                    length = _available;
                }
                // PoolSize minus _available is the index of the first unused byte, so each pooled
                // byte is handed out at most once.
                Array.Copy(_pool, PoolSize - _available, buffer, offset, length);
                count -= length;
                offset += length;
                _available -= length;
            }
        }
    }
}
