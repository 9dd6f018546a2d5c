/*
 * Represents one page of the rendered score: the music systems and labels on it and the sheet it
 * belongs to. It also works out where a page sits among the other pages from the page placement
 * rule.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    public class GraphicalMusicPage: GraphicalObject 
    {
        public GraphicalMusicPage(GraphicalMusicSheet parent)
        {
            Parent = parent;
            boundingBox = new BoundingBox(this, null, false);
        }

        public List<MusicSystem> MusicSystems { get; set; } = new List<MusicSystem>();

        public List<GraphicalSheetLabel> Labels { get; set; } = new List<GraphicalSheetLabel>();

        public GraphicalMusicSheet Parent { get; set; }


        /// <summary>
        /// Down stacks pages vertically by PageHeight, and Right places them side by side by the
        /// sheet's PageWidth. Any other placement uses two columns: even indexes at x 0 and y
        /// (index/2)*PageHeight, odd indexes at x PageWidth and y ((index-1)/2)*PageHeight. For
        /// example, page 3 lands at (PageWidth, PageHeight) and page 4 at (0, 2*PageHeight).
        /// </summary>
        public PointF_2D setMusicPageAbsolutePosition(int pageIndex, EngravingRules rules)
        {
            if (rules.PagePlacement == PagePlacementEnum.Down)
                return new PointF_2D(0, pageIndex * rules.PageHeight);
            else if (rules.PagePlacement == PagePlacementEnum.Right)
                return new PointF_2D(pageIndex * Parent.ParentMusicSheet.PageWidth, 0);
            else
            {
                if (pageIndex % 2 == 0)
                {
                    if (pageIndex == 0)
                        return new PointF_2D(0, pageIndex * rules.PageHeight);
                    else
                        return new PointF_2D(0, (pageIndex / 2) * rules.PageHeight);
                }
                else
                {
                    if (pageIndex == 1)
                        return new PointF_2D(Parent.ParentMusicSheet.PageWidth, (pageIndex - 1) * rules.PageHeight);
                    else
                        return new PointF_2D(Parent.ParentMusicSheet.PageWidth, ((pageIndex - 1) / 2) * rules.PageHeight);
                }
            }
        }
    }
}
