using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace psClick.Tests
{
    public class ThreeInRowTests
    {
        /// <summary>
        /// A field from its rows: Field[x, y] is rows[y][x].
        /// </summary>
        static char[,] Field(params string[] rows)
        {
            var field = new char[rows[0].Length, rows.Length];
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[0].Length; x++)
                    field[x, y] = rows[y][x];
            return field;
        }

        static Hashtable Move(int x1, int y1, int x2, int y2, int totalItems, int maxLen = 3, bool intersection = false, string values = "a")
        {
            return new Hashtable
            {
                ["Start"] = new Point(x1, y1),
                ["End"] = new Point(x2, y2),
                ["TotalItems"] = totalItems,
                ["MaxLen"] = maxLen,
                ["Intersection"] = intersection,
                ["Values"] = new Hashtable { [values] = totalItems }
            };
        }

        [Fact]
        public void FieldMoveListsEachSwapThatMakesThreeInARow()
        {
            var moves = ThreeInRow.FieldMove(Field("abcd", "aefg", "hbij", "abkl"), false);

            Assert.Equal(2, moves.Count);
            Assert.Equal(new Point(0, 2), moves[0]["Start"]);
            Assert.Equal(new Point(0, 3), moves[0]["End"]);
            Assert.Equal(3, moves[0]["TotalItems"]);
            Assert.Equal(new List<Point> { new Point(0, 0), new Point(0, 1), new Point(0, 2) }, moves[0]["Cells"]);
            Assert.Equal(3, ((Hashtable)moves[1]["Values"])["b"]);
        }

        [Fact]
        public void FieldMoveWithRecursionCountsTheCascade()
        {
            var field = Field("cdcb", "ddba", "abac", "ccad");

            var once = Assert.Single(ThreeInRow.FieldMove(field, false));
            var cascade = Assert.Single(ThreeInRow.FieldMove(field, true));

            Assert.Equal(new Point(2, 1), once["Start"]);
            Assert.Equal(new Point(3, 1), once["End"]);
            Assert.Equal(3, once["TotalItems"]);
            Assert.Equal(6, cascade["TotalItems"]);
        }

        [Fact]
        public void FieldMoveSkipsBlockedCells()
        {
            Assert.Single(ThreeInRow.FieldMove(Field("aaba", "cdef"), false));
            Assert.Empty(ThreeInRow.FieldMove(Field("aa*a", "cdef"), false));
        }

        [Fact]
        public void FieldShowConsolePrintsOneLinePerRow()
        {
            Assert.Equal("ab\r\ncd\r\nef\r\n", ThreeInRow.FieldShowConsole(Field("ab", "cd", "ef")));
        }

        [Fact]
        public void FindBestMovePicksByCriteria()
        {
            var moves = new List<Hashtable>
            {
                Move(0, 0, 0, 1, 4, maxLen: 4),
                Move(1, 0, 1, 1, 5, intersection: true, values: "b"),
                Move(2, 0, 2, 1, 6, values: "c"),
                Move(3, 0, 4, 0, 3, values: "b")
            };

            Assert.Same(moves[2], ThreeInRow.FindBestMove(moves, 0));
            Assert.Same(moves[0], ThreeInRow.FindBestMove(moves, 1));
            Assert.Same(moves[1], ThreeInRow.FindBestMove(moves, 2, 'b'));
            Assert.Same(moves[1], ThreeInRow.FindBestMove(moves, 3));
            Assert.Same(moves[2], ThreeInRow.FindBestMove(moves, 4));
        }

        [Fact]
        public void FindBestMoveCriteria4TakesTheMoveWhoseStartCellIsLowest()
        {
            var moves = new List<Hashtable> { Move(0, 0, 0, 1, 3), Move(2, 5, 3, 5, 4), Move(1, 2, 1, 3, 5) };

            Assert.Same(moves[1], ThreeInRow.FindBestMove(moves, 4));
        }

        [Fact]
        public void FindBestMoveAnswersNullWhenNothingFits()
        {
            var moves = new List<Hashtable> { Move(0, 0, 0, 1, 3) };

            Assert.Null(ThreeInRow.FindBestMove(new List<Hashtable>(), 0));
            Assert.Null(ThreeInRow.FindBestMove(moves, 2));
            Assert.Null(ThreeInRow.FindBestMove(moves, 2, 'z'));
            Assert.Null(ThreeInRow.FindBestMove(moves, 3));
        }
    }
}
