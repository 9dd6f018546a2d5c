/*
 * Renderer contract: adding renderables to integer layers, three drawing phases, text measuring
 * and disposal; RenderEffect has one value.
 */
using System;
using SolnoLor.Common.Enums;

namespace SolnoLor.RenderingCommon
{
    public interface I2DPrimitivesRenderer: IDisposable, ITextMeasurer
    {
        void add(IRenderable renderObject, int layer);

        void prepareDrawing();

        void draw();

        void finalizeDrawing();

    }

    public enum RenderEffect {
		BlurNormal
    }
}
