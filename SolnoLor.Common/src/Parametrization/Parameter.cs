/*
 * Holds a typed settings value with its path below a SolnoLor root and a name taken from the
 * path's last segment.
 */
using System;
using SolnoLor.Common.Delegates;

namespace SolnoLor.Common.Parametrization
{
    public class Parameter<T> : IParameter
    {
        public Parameter(T parameterValue, string xPath)
        {
            this.Value = parameterValue;
            this.AbsoluteXPath = "SolnoLor/" + xPath;
            this.RelativeXPath = xPath;
            // For "Audio/Volume" the name is "Volume" and the absolute path is
            // "SolnoLor/Audio/Volume". With no slash, LastIndexOf gives -1, so idx is 0 and the
            // whole path becomes the name.
            int idx = Math.Max(0, xPath.LastIndexOf("/") + 1);
            this.Name = xPath.Substring(idx, Math.Max(xPath.Length - idx, 0));
        }

        public T Value { get; set; }
        public string AbsoluteXPath { get; private set; }
        public string RelativeXPath { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }

        public string getAbsoluteXPath()
        {
            return this.AbsoluteXPath;
        }

        public string getRelativeXPath()
        {
            return this.RelativeXPath;
        }

        public string valueString()
        {
            return Value.ToString();
        }

        public void copyValue(IParameter parameter)
        {
            // Copies only from a parameter of the same T; any other parameter leaves Value
            // unchanged.
            if (parameter is Parameter<T>)
                this.Value = ((Parameter<T>)parameter).Value;
        }
    }
}
