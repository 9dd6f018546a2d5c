/*
 * Empty base type from which the tempo, mood, unknown and dynamic graphical expressions derive.
 */
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public abstract class AbstractGraphicalExpression : GraphicalObject
    {
    }
}
