/*
 * Holds one character's glyph as a 5-by-8 grid of on/off pixels, indexed [x, y] with x from 0 to 4
 * and y from 0 to 7. Clone, Clear, HorizontalFlip, VerticalFlip and Negative all walk the same
 * grid, and each of them except Clone changes it in place. GetCharacterFontMatrix exposes that
 * grid directly.
 */
namespace LCDModuleLibrary
{
    using System;

    public class CharacterFont
    {
        /// <summary>
        /// The first dimension (5) is x and the second (8) is y. Every method reads its bounds from
        /// GetLength, but SetValue and GetValue hard-code the 4 and 7 limits.
        /// </summary>
        private bool[,] characterFontMatrix = new bool[5, 8];

        public CharacterFont()
        {
            this.Clear();
        }

        public CharacterFont Clone()
        {
            // The new font starts cleared, and then every cell is copied, so the copy shares no
            // array with this instance.
            CharacterFont font = new CharacterFont();
            for (int i = 0; i < this.characterFontMatrix.GetLength(0); i++)
            {
                for (int j = 0; j < this.characterFontMatrix.GetLength(1); j++)
                {
                    font.characterFontMatrix[i, j] = this.characterFontMatrix[i, j];
                }
            }
            return font;
        }

        public void Clear()
        {
            for (int i = 0; i < this.characterFontMatrix.GetLength(0); i++)
            {
                for (int j = 0; j < this.characterFontMatrix.GetLength(1); j++)
                {
                    this.characterFontMatrix[i, j] = false;
                }
            }
        }

        public void HorizontalFlip()
        {
            // Mirrors along x: for each row y, the five x values are copied out, reversed and
            // written back, so column 0 swaps with 4, 1 swaps with 3, and 2 stays put.
            for (int i = 0; i < this.characterFontMatrix.GetLength(1); i++)
            {
                bool[] items = new bool[this.characterFontMatrix.GetLength(0)];
                for (int k = 0; k < this.characterFontMatrix.GetLength(0); k++)
                {
                    items[k] = this.characterFontMatrix[k, i];
                }
                Array.Reverse(items);
                for (int j = 0; j < this.characterFontMatrix.GetLength(0); j++)
                {
                    this.characterFontMatrix[j, i] = items[j];
                }
            }
        }

        public void VerticalFlip()
        {
            // Mirrors along y: for each column x, the eight y values are reversed, so row 0 swaps
            // with 7, 1 with 6, and so on.
            for (int i = 0; i < this.characterFontMatrix.GetLength(0); i++)
            {
                bool[] items = new bool[this.characterFontMatrix.GetLength(1)];
                for (int k = 0; k < this.characterFontMatrix.GetLength(1); k++)
                {
                    items[k] = this.characterFontMatrix[i, k];
                }
                Array.Reverse(items);
                for (int j = 0; j < this.characterFontMatrix.GetLength(1); j++)
                {
                    this.characterFontMatrix[i, j] = items[j];
                }
            }
        }

        public void Negative()
        {
            for (int i = 0; i < this.characterFontMatrix.GetLength(0); i++)
            {
                for (int j = 0; j < this.characterFontMatrix.GetLength(1); j++)
                {
                    this.characterFontMatrix[i, j] = !this.characterFontMatrix[i, j];
                }
            }
        }

        /// <summary>
        /// Returns the live array, not a copy, so any write a caller makes to it changes this font.
        /// </summary>
        public bool[,] GetCharacterFontMatrix()
        {
            return this.characterFontMatrix;
        }

        public void SetValue(int x, int y, bool value)
        {
            // Out-of-range coordinates are clamped rather than rejected, so SetValue(9, -2, v)
            // writes cell [4, 0].
            if (x < 0)
            {
                x = 0;
            }
            if (x > 4)
            {
                x = 4;
            }
            if (y < 0)
            {
                y = 0;
            }
            if (y > 7)
            {
                y = 7;
            }
            this.characterFontMatrix[x, y] = value;
        }

        public bool GetValue(int x, int y)
        {
            // Clamped the same way as SetValue, so any out-of-range read returns an edge cell
            // instead of throwing.
            if (x < 0)
            {
                x = 0;
            }
            if (x > 4)
            {
                x = 4;
            }
            if (y < 0)
            {
                y = 0;
            }
            if (y > 7)
            {
                y = 7;
            }
            return this.characterFontMatrix[x, y];
        }
    }
}
