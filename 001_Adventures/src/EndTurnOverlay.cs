/*
 * A modal overlay that registers itself as the static instance, with no blur, and that cannot be
 * closed by backing out.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Cyrotor;

public class EndTurnOverlay : _ModalPanel
{
    public static EndTurnOverlay Instance;

    public EndTurnOverlay()
    {
    }

    public override void Load()
    {
        base.Load();
        EndTurnOverlay.Instance = this;
        this.doBlur = false;
        this.CanCloseWhenBacking = false;
    }
}
