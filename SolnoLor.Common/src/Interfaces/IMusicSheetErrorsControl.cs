/*
 * A control that lists a sheet's errors, with settable visibility; musicSheetChanged hands it the
 * current sheet.
 */
#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IMusicSheetErrorsControl : IDisposable
    {
        bool Visibility { get; set; }

        void musicSheetChanged(IMusicSheet musicSheet);
    }
}
