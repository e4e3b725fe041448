using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Zenvidex.Tests
{
    public class ChainTextTests
    {
        [Fact]
        public void FieldDestinationAndSquareZoneComeBackWhole() {
            var task = ChainTask.New();
            task.Src = new ChainCell { Kind = CellKind.Chest, Source = true, Pos = new Vector3(5f, 32f, 5f), Radius = 6f, Square = true, Item = "", Id = "", Items = "Wood", Not = "" };
            task.Routes[0] = new ChainRoute { Item = "CarrotSeeds", Dst = new ChainCell { Kind = CellKind.Field, Pos = new Vector3(-3f, 32f, 4f), Radius = 4f, Item = "", Id = "", Items = "", Not = "" } };
            List<ChainTask> back = MoonassChain.ParseTasks(MoonassChain.FormatTasks(new List<ChainTask> { task }));
            Assert.Single(back);
            Assert.True(back[0].Ready);
            Assert.True(back[0].Src.Square);
            Assert.Equal(6f, back[0].Src.Radius);
            Assert.Equal(CellKind.Field, back[0].Routes[0].Dst.Kind);
            Assert.False(back[0].Routes[0].Dst.Square);
            Assert.Equal("CarrotSeeds", back[0].Routes[0].Item);
            Assert.Equal("Planting field", MoonassChain.KindName(CellKind.Field, true));
        }

        [Fact]
        public void TwelveTokensStillReadAsCircle() {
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
