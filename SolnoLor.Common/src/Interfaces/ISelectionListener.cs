/*
 * Receives a selection, either as a start point or as a start-to-end range, with positions given
 * as Fraction values.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public interface ISelectionListener
    {
        void setSelectionStart(Fraction beginning);

        void setSelectionRange(Fraction start, Fraction end);
    }
}
