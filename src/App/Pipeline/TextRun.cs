/*
 * Holds one piece of parsed text with its style flags and its measured width and height in pixels.
 * Text is appended through the returned StringBuilder, and SetWidth and SetHeight fill in the size
 * afterwards.
 */
using System.Text;

namespace App.Pipeline
{
    internal class TextRun
    {
        private StringBuilder Text_;
        private AccessFlags Style_;
        private int Width_;
        private int Height_;
        public StringBuilder Text() { return Text_; }
        private void Text(StringBuilder text) { Text_ = text; }
        public AccessFlags Style() { return Style_; }
        private void Style(AccessFlags style) { Style_ = style; }
        public int Width() { return Width_; }
        internal void SetWidth(int width) { Width_ = width; }
        public int Height() { return Height_; }
        internal void SetHeight(int height) { Height_ = height; }

        public TextRun(AccessFlags style)
        {
            Text(new StringBuilder());
            Style(style);
        }
    }
}
