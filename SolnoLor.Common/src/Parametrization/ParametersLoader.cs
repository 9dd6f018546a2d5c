/*
 * Fills every entry of a Parameters object from settings, passing each entry's current value as
 * the default argument of the matching getter. The entry's runtime type picks the getter; uint and
 * UInt64 values are cast on the way in and out, and bool entries alone report problems, through
 * Logger.DefaultLogger.
 */
using SolnoLor.Common.Interfaces;
using System;
using System.Reflection;
using SolnoLor.Common.Logging;
using Logger = SolnoLor.Common.Logging.Logger;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Parametrization
{
    public static class ParametersLoader
    {
        public static void loadParameters(ISettings settings, Parameters parameters)
        {
            // isSet is written by every getter but read only in the bool branch.
            bool isSet;
            foreach (IParameter parameter in parameters.ParameterList)
            {
                // The branches test exact generic types in turn; an entry of any other Parameter
                // type matches none and is left as it was.
                if (parameter is Parameter<int>)
                {
                    Parameter<int> tmp = parameter as Parameter<int>;
                    tmp.Value = settings.getInteger(tmp.AbsoluteXPath, tmp.Value, out isSet);
                }
                else if (parameter is Parameter<uint>)
                {
                    Parameter<uint> tmp = parameter as Parameter<uint>;
                    // uint values travel through getInteger as int in both directions.
                    tmp.Value = (uint)settings.getInteger(tmp.AbsoluteXPath, (int)tmp.Value, out isSet);
                }
                else if (parameter is Parameter<float>)
                {
                    Parameter<float> tmp = parameter as Parameter<float>;
                    tmp.Value = (float)settings.getFloat(tmp.AbsoluteXPath, tmp.Value, out isSet);
                }
                else if (parameter is Parameter<double>)
                {
                    Parameter<double> tmp = parameter as Parameter<double>;
                    tmp.Value = settings.getDouble(tmp.AbsoluteXPath, tmp.Value, out isSet);
                }
                else if (parameter is Parameter<long>)
                {
                    Parameter<long> tmp = parameter as Parameter<long>;
                    tmp.Value = settings.getLong(tmp.AbsoluteXPath, tmp.Value, out isSet);
                }
                else if (parameter is Parameter<UInt64>)
                {
                    Parameter<UInt64> tmp = parameter as Parameter<UInt64>;
                    // UInt64 values likewise travel through getLong as long.
                    tmp.Value = (UInt64)settings.getLong(tmp.AbsoluteXPath, (long)tmp.Value, out isSet);
                }
                else if (parameter is Parameter<bool>)
                {
                    Parameter<bool> tmp = parameter as Parameter<bool>;
                    // Reflection yields this method and its declaring type, whose names form the
                    // log source, e.g. "ParametersLoader: loadParameters: read bool".
                    MethodBase methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
                    try
                    {
                        tmp.Value = settings.getBoolean(tmp.AbsoluteXPath, tmp.Value, out isSet);
                        if (!isSet)
                        {
                            Logger.DefaultLogger.logError(LogLevel.ADMIN, String.Format("{0}: {1}", methodInfo.DeclaringType.Name, methodInfo.Name) + ": read bool", tmp.Name + " could not be loaded.");
                        }
                    }
                    catch (Exception e)
                    {
                        // If the getter throws, Value keeps its previous setting and the exception
                        // is logged instead of propagating; both this log call and the one above
                        // need DefaultLogger to be assigned.
                        Logger.DefaultLogger.logError(LogLevel.ADMIN, String.Format("{0}: {1}", methodInfo.DeclaringType.Name, methodInfo.Name), tmp.Name + " could not be loaded.", e);
                    }
                }
            }
        }

    }

}
