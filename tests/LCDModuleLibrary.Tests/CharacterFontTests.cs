/*
 * Checks the 5x8 dot matrix of CharacterFont: coordinate clamping, flips, Negative, Clone and
 * Clear, each compared through the dot list that Dots builds.
 */
namespace LCDModuleLibrary.Tests
{
    using System.Collections.Generic;
    using Xunit;

    public class CharacterFontTests
    {
        // The set dots as "x,y", row by row.
        private static string Dots(CharacterFont font)
        {
            List<string> dots = new List<string>();
            // Rows are the outer loop, so the listing is ordered by y first and then by x.
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    if (font.GetValue(x, y))
                        dots.Add(x + "," + y);
                }
            }
            return string.Join(" ", dots);
        }

        [Fact]
        public void CoordinatesOutsideTheMatrixAreClampedToItsEdges()
        {
            CharacterFont font = new CharacterFont();
            font.SetValue(-3, 9, true);
            font.SetValue(7, -1, true);
            // (-3, 9) clamps to (0, 7) and (7, -1) to (4, 0); row order lists (4, 0) first.
            Assert.Equal("4,0 0,7", Dots(font));
            Assert.True(font.GetValue(5, -2));
            Assert.False(font.GetValue(-1, -1));
        }

        [Fact]
        public void FlipsNegativeCloneAndClearGiveTheirMatrices()
        {
            CharacterFont font = new CharacterFont();
            font.SetValue(0, 0, true);
            font.SetValue(1, 2, true);
            CharacterFont clone = font.Clone();
            font.HorizontalFlip();
            // HorizontalFlip maps x to 4 - x: (0,0) goes to (4,0) and (1,2) to (3,2).
            Assert.Equal("4,0 3,2", Dots(font));
            font.VerticalFlip();
            // VerticalFlip maps y to 7 - y: (3,2) goes to (3,5) and (4,0) to (4,7).
            Assert.Equal("3,5 4,7", Dots(font));
            Assert.Equal("0,0 1,2", Dots(clone));
            clone.Negative();
            // Negative inverts all 40 dots, so the two that were set leave 38.
            Assert.Equal(38, Dots(clone).Split(' ').Length);
            Assert.False(clone.GetValue(0, 0) || clone.GetValue(1, 2));
            clone.Clear();
            Assert.Equal("", Dots(clone));
        }
    }
}
