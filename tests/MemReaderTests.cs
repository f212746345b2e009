/*
 * Tests a MemReader against a stub process that the Game fixture launches with a unique title,
 * parsing the base and offsets the stub prints on its first output line and killing it on
 * disposal. Through IClassFixture, xUnit gives each test class its own Game, so the read tests
 * share one process and the write tests another. Tests attach by title and find the player record
 * by reading the pointer stored at Base + Pointer. They then read or write fields at player plus
 * the printed offsets, either directly or through a pointer chain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Starts stubs/game under a title of its own and reads the base and offsets it prints.
    /// </summary>
    public class Game : IDisposable
    {
        /// <summary>
        /// The Guid keeps the two fixtures' titles apart, so each MemReader attaches to its own
        /// stub.
        /// </summary>
        public readonly string Title = "Game " + Guid.NewGuid();
        public readonly Process Process;
        public readonly ulong Base, Pointer, Hp, Gold;

        public Game()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output folder until one contains stubs/game; if none does,
            // Parent eventually yields null and the next check throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "game")))
                dir = dir.Parent;
            // The title is quoted so its space keeps it a single argument.
            Process = Process.Start(new ProcessStartInfo(Path.Combine(dir.FullName, "stubs", "game"), $"\"{Title}\"")
            {
                RedirectStandardOutput = true
            });
            // "base 0x… pointer 0x… hp 0x… gold 0x…"
            ulong[] values = Process.StandardOutput.ReadLine().Split(' ').Where((word, i) => i % 2 == 1)
                .Select(word => Convert.ToUInt64(word, 16)).ToArray();
            // Words at odd positions are the hex values, so values holds base, pointer, hp and
            // gold in printed order; radix 16 conversion accepts the 0x prefix.
            Base = values[0];
            Pointer = values[1];
            Hp = values[2];
            Gold = values[3];
        }

        /// <summary>
        /// Dereferences the pointer stored at Base + Pointer in the stub, failing the calling test
        /// if that read fails.
        /// </summary>
        public ulong Player(MemReader reader)
        {
            ulong player = 0;
            int count = 0;
            Assert.True(reader.ReadUInt64(Base + Pointer, ref player, ref count));
            return player;
        }

        public void Dispose()
        {
            // Waiting after Kill ensures the stub has exited before the fixture is gone.
            Process.Kill();
            Process.WaitForExit();
        }
    }

    public class ReadTests(Game game) : IClassFixture<Game>
    {
        [Fact]
        public void AttachesByWindowTitle()
        {
            MemReader reader = new MemReader(game.Title);
            Assert.Equal(StateEnum.SUCCESS, reader.State);
            Assert.Equal(game.Base, reader.baseAddr);
            // A fresh random title matches no window, so State reports FINDWINDOW.
            Assert.Equal(StateEnum.FINDWINDOW, new MemReader("No window " + Guid.NewGuid()).State);
        }

        [Fact]
        public void ReadsAtAnAddress()
        {
            MemReader reader = new MemReader(game.Title);
            ulong player = game.Player(reader);
            uint hp = 0;
            ulong gold = 0;
            byte[] buffer;
            int count = 0;
            Assert.True(reader.ReadUInt32(player + game.Hp, ref hp, ref count));
            Assert.Equal(100u, hp);
            Assert.True(reader.ReadUInt64(player + game.Gold, ref gold, ref count));
            Assert.Equal(5000000000ul, gold);
            Assert.True(reader.MultiPtrRead(player + game.Gold, out buffer, 8, ref count));
            Assert.Equal(5000000000ul, BitConverter.ToUInt64(buffer, 0));
        }

        [Fact]
        public void FollowsAPointerChain()
        {
            MemReader reader = new MemReader(game.Title);
            // The first element is the address holding a pointer and each later one an offset
            // added to the value read, so this resolves to player + Hp.
            ulong[] chain = { game.Base + game.Pointer, game.Hp };
            ulong address;
            byte[] buffer;
            int count = 0;
            Assert.True(reader.MutiPtrToPtr(chain, out address));
            Assert.Equal(game.Player(reader) + game.Hp, address);
            Assert.True(reader.MultiPtrRead(chain, out buffer, 4, ref count));
            Assert.Equal(100u, BitConverter.ToUInt32(buffer, 0));

            // 0x10 cannot be dereferenced, so both resolution and reading fail.
            ulong[] unmapped = { 0x10, game.Hp };
            Assert.False(reader.MutiPtrToPtr(unmapped, out address));
            Assert.False(reader.MultiPtrRead(unmapped, out buffer, 4, ref count));
        }
    }

    public class WriteTests(Game game) : IClassFixture<Game>
    {
        [Fact]
        public void WritesAtAnAddress()
        {
            MemReader reader = new MemReader(game.Title);
            ulong player = game.Player(reader);
            ulong gold = 42;
            byte[] buffer = { 1, 2, 3, 4 };
            int count = 0;
            Assert.True(reader.WriteUInt64(player + game.Gold, ref gold, ref count));
            // Clearing gold makes the read prove it really stored 42.
            gold = 0;
            Assert.True(reader.ReadUInt64(player + game.Gold, ref gold, ref count));
            Assert.Equal(42ul, gold);

            // The pinned 299 is whatever the failed write leaves in LastErrorCode.
            Assert.False(reader.MultiPtrWrite(0x10, ref buffer, 4, ref count));
            Assert.Equal(299u, reader.LastErrorCode);
        }

        [Fact]
        public async Task WritesThroughAPointerChain()
        {
            MemReader reader = new MemReader(game.Title);
            byte[] buffer = BitConverter.GetBytes(777u);
            int count = 0;
            Assert.True(reader.MultiPtrWrite(new[] { game.Base + game.Pointer, game.Hp }, ref buffer, 4, ref count));
            // count reports the bytes written.
            Assert.Equal(4, count);
            string line;
            do
            {
                // Skips other stub output until "hp 777"; null means output ended, and WaitAsync
                // throws after five seconds without a line.
                line = await game.Process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
            while (line != null && line != "hp 777");
            Assert.Equal("hp 777", line);
        }
    }
}
