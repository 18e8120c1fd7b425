using System;
using UnityEngine;

namespace GrabAndClimbIt.Ui;

/// <summary>
/// An off-screen 3D scene the viewport shows: one model, rendered into a texture sized to the
/// frame from the orbit's pose. The viewport disposes it when it leaves the panel.
/// </summary>
internal interface IModelScene : IDisposable
{
    /// <summary>The texture the scene renders into (null before the first Resize).</summary>
    Texture Texture { get; }

    /// <summary>Shows the model with this id; false when there is nothing to see.</summary>
    bool Show(string modelId);

    /// <summary>Sizes the texture in screen pixels; true when the scene has a texture of that size.</summary>
    bool Resize(int widthPx, int heightPx);

    /// <summary>Renders the model from the orbit's pose; false when nothing could be rendered.</summary>
    bool Render(float yawDeg, float pitchDeg, float zoom, float panX, float panY, float panZ);
}
