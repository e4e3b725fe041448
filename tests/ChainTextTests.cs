using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Zenvidex.Tests
{
    public class ChainTextTests
    {
        [Fact]
        public void SquareZoneComesBackAndTwelveTokensReadAsCircle() {
            // The zone's shape is the 13th token; a cell written before it existed (12 tokens) is a circle.
            var cell = new ChainCell { Kind = CellKind.Chest, Source = true, Pos = new Vector3(5f, 32f, 5f), Radius = 6f, Square = true, Item = "", Id = "", Items = "Wood", Not = "" };
            Assert.True(MoonassChain.TryParseCell(MoonassChain.FormatCell(cell), out ChainCell back));
            Assert.True(back.Square);
            Assert.Equal(6f, back.Radius);
            Assert.True(MoonassChain.TryParseCell("1 s 1 32 2 0 - 10 - 5 - -", out ChainCell c));
            Assert.Equal(5f, c.Radius);
            Assert.False(c.Square);
        }

        [Fact]
        public void BadCellsAndEntriesAreRefused() {
            Assert.False(MoonassChain.TryParseCell("5 s 1 32 2 0 - 10", out _));   // kind out of range
            Assert.False(MoonassChain.TryParseCell("1 s 1 32 2 5 - 10", out _));   // condition out of range
            Assert.False(MoonassChain.TryParseCell("1 s 1 32 2 0 -", out _));      // too few tokens
            // An entry without a route keeps its task with one empty route, which is not ready.
            List<ChainTask> t = MoonassChain.ParseTasks("1 s 1 32 2 0 - 10;0 d 0 0 0 0 - 10");
            Assert.Single(t);
            Assert.Single(t[0].Routes);
            Assert.False(t[0].Ready);
        }
    }
}
