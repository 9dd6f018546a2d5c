/*
 * Shows named, evenly spaced data graphs with cursors. Graphs and cursors are added and cleared
 * separately, and show displays the viewer.
 */
#region using directives

using SolnoLor.Common.DataObjects;
using System;
using System.Collections.Generic;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IGraphViewer
    {
        void addGraphs(List<Tuple<string, EvenlySpacedDataObject>> dataList);
        void clearGraphs();

        void addCursors();
        void clearCursors();

        void show();
    }
}
