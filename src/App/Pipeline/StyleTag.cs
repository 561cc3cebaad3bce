namespace App.Pipeline
{
    /// <summary>
    /// Remembers the start markup text to match the end of tag.
    /// </summary>
    internal class StyleTag
    {
        /// <summary>
        /// Holds the tag letter that was opened and the style in force before it.
        /// </summary>
        private char Tag_ = '\0';
        private AccessFlags Style_;
        public char Tag() { return Tag_; }
        private void Tag(char tag) { Tag_ = tag; }
        public AccessFlags Style() { return Style_; }
        private void Style(AccessFlags style) { Style_ = style; }
        public StyleTag(char tag, AccessFlags style)
        {
            this.Tag(tag);
            this.Style(style);
        }
    }
}
