/*
 * Settings store keyed by string tags, with typed getters and setters for string, int, long,
 * float, double and bool. Every getter takes a default value. getStrings returns a list for a
 * single tag, and save reports its outcome as a bool.
 */
using System.Collections.Generic;

namespace SolnoLor.Common.Interfaces
{
    public interface ISettings
    {
        string getString(string tag, string defaultValue);

        int getInteger(string tag, int defaultValue);

        long getLong(string tag, long defaultValue);

        float getFloat(string tag, float defaultValue);

        double getDouble(string tag, double defaultValue);

        bool getBoolean(string tag, bool defaultValue);

        /// <summary>
        /// These overloads add an out valueFound flag, so a caller can tell a missing entry from a
        /// stored value that equals the default.
        /// </summary>
        string getString(string tag, string defaultValue, out bool valueFound);

        int getInteger(string tag, int defaultValue, out bool valueFound);

        long getLong(string tag, long defaultValue, out bool valueFound);

        float getFloat(string tag, float defaultValue, out bool valueFound);

        double getDouble(string tag, double defaultValue, out bool valueFound);

        bool getBoolean(string tag, bool defaultValue, out bool valueFound);


        void setString(string tag, string value);

        void setInteger(string tag, int value);

        void setLong(string tag, long value);

        void setFloat(string tag, float value);

        void setDouble(string tag, double value);

        void setBoolean(string tag, bool value);

        List<string> getStrings(string tag);


        bool save();
    }
}
