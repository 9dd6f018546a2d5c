namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// Abstraction of a graphical style. A graphical style is something that leads to the appearance of a primitive.
    /// Therefore the setting of styles must (indirectly) alter the rendering of following primitives.
    /// Exemplary assume you wish to render a red line, you could do o.setStyle(red); o.drawLine(line); 
    /// which would lead to rendering a read line.
    /// </summary>
    public  class AbstractGraphicalStyle
    {
        /// <summary>
        /// Colour channels with no enforced range.
        /// </summary>
        public int ColorR;
        public  int ColorG;
        public  int ColorB;
        public  int ColorA;
    }
}
