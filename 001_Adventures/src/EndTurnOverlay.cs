using Xml.Schema.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Parameter = Cyrotor.Unity.Gui.Parameter;
using StaticString = Cyrotor.StaticString;
using Cyrotor;
using Cyrotor.Unity;
using Cyrotor.Unity.Audio;
using Cyrotor.Unity.Content;
using Cyrotor.Unity.Framework;
using Cyrotor.Unity.Game;
using Cyrotor.Unity.Game.Creature;
using Cyrotor.Unity.Gui;
using Cyrotor.Unity.Gui.Quest;
using Cyrotor.Unity.Localization;
using Cyrotor.Unity.Localization.Editor;
using Cyrotor.Unity.Navigation;
using Cyrotor.Unity.Removables;
using Cyrotor.Unity.Scenes;
using Cyrotor.Unity.Session;
using Cyrotor.Unity.Simulation;
using Cyrotor.Unity.Simulation.Advanced;
using Cyrotor.Unity.Simulation.Editor;
using Cyrotor.Unity.UnitTesting;
using Cyrotor.Unity.Xml.Schema;
using Cyrotor.Xml;
using Cyrotor.Xml.Serialization;
using Cyrotor.Xml.Serialization.Compatibility;
using Cyrotor.Xml.Template;
using Cyrotor.Xml.Unity;
using Cyrotor.Xml.Unity.Gui;
using Cyrotor.Xml.Unity.Gui.Quest;
using Cyrotor.Xml.Unity.Localization;
using Cyrotor.Xml.Unity.Removables;
using Cyrotor.Xml.Unity.Scenes;
using Cyrotor.Xml.Unity.Simulation;
using Cyrotor.Xml.Unity.Simulation.Advanced;
using Cyrotor.Xml.Unity.Simulation.Editor;
using Cyrotor.Xml.Unity.UnitTesting;
using Cyrotor.Xml.Unity.Xml.Schema;

/// <summary>
/// Overlay shown during end of turn; the player cannot back out of it.
/// </summary>
public class EndTurnOverlay : _ModalPanel
{
    public static EndTurnOverlay Instance;

    public EndTurnOverlay()
    {
    }

    public override void Load()
    {
        base.Load();
        // The newest loaded instance becomes the global Instance.
        EndTurnOverlay.Instance = this;
        // No background blur, and backing out cannot close it.
        this.doBlur = false;
        this.CanCloseWhenBacking = false;
    }
}
