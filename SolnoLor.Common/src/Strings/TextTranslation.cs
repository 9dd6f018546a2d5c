namespace SolnoLor.Common.Strings
{
    public class TextTranslation
    {
        /// <summary>
        /// When this stays null, translateText returns the text unchanged.
        /// </summary>
        public static TextTranslation DefaultTextTranslation;

        /// <summary>
        /// translates text. "tag" is a string acting as a key to identify the translation. returns "text" if no translation is
        /// available.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string translateText(string tag, string text)
        {
            if (DefaultTextTranslation == null)
            {
                return text;
            }
            else
            {
                return DefaultTextTranslation.translate(tag, text);
            }
        }

        /// <summary>
        /// Base implementation returns the text unchanged; subclasses override it to supply
        /// translations keyed by tag.
        /// </summary>
        public virtual string translate(string tag, string text)
        {
            return text;
        }
    }
}
