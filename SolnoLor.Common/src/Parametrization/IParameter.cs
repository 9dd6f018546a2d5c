/*
 * Parameter that gives its absolute and relative XPath, renders its value as a string and copies
 * the value of another parameter.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Parametrization
{
    public interface IParameter
    {
        string getAbsoluteXPath();

        string getRelativeXPath();

        string valueString();

        void copyValue(IParameter parameter);
    }
}
