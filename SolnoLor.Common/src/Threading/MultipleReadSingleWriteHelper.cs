/*
 * Runs callbacks under the reader/writer scheme of MultipleReadSingleWriteObject: read lets
 * several actions run together, while write runs one action exclusively. Rights are released in
 * finally, so an exception in the action still frees them; the exception is logged at DEBUG level
 * and rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace SolnoLor.Common.Threading
{
    public class MultipleReadSingleWriteHelper<T>
    {
        private readonly MultipleReadSingleWriteObject<T> synchObject;
        /// <summary>
        /// Exposed directly, so touching it outside read or write actions bypasses the locking.
        /// </summary>
        public readonly T DataObject;

        public MultipleReadSingleWriteHelper(T dataObject)
        {
            synchObject = new MultipleReadSingleWriteObject<T>(dataObject);
            DataObject = dataObject;
        }

        public void read(Action action)
        {
            try
            {
                synchObject.getReadRights();
                action.Invoke();
            }
            catch (Exception e)
            {
                // GetCurrentMethod returns this read method itself, so the log entry names the
                // helper and its method, not the caller of read.
                MethodBase callingMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{callingMethod.DeclaringType.Name}: {callingMethod.Name}", e);
                throw;
            }
            finally
            {
                synchObject.releaseReadRights();
            }
        }

        public void write(Action action)
        {
            try
            {
                synchObject.getWriteRights();
                action.Invoke();
            }
            catch (Exception e)
            {
                MethodBase callingMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{callingMethod.DeclaringType.Name}: {callingMethod.Name}", e);
                throw;
            }
            finally
            {
                synchObject.releaseWriteRights();
            }
        }
    }
}
