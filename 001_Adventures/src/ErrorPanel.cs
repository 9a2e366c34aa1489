using System;
using System.Runtime.CompilerServices;
using Xml.Schema.Linq;
using Pathfinding.Serialization.JsonFx;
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
/// Modal showing an error message and call stack, with Continue and Exit.
/// </summary>
public class ErrorPanel : _ModalPanel
{
    public static ErrorPanel Instance;

    public AGEcontrol ErrorMessage;

    public AGEcontrolScrollView CallStackSW;

    public AGEcontrol CallStack;

    public AGEcontrolButton ContinueButton;

    public AGEcontrolButton ExitButton;

    public ErrorPanel()
    {
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public override void Load()
    {
        base.Load();
        ErrorPanel.Instance = this;
    }

    /// <summary>
    /// Shows the message and stack, scrolled back to the top.
    /// </summary>
    public void NotifyError(string message, string callStack, LogType logType)
    {
        this.ErrorMessage.ForceText(message, null);
        this.CallStack.ForceText(callStack, null);
        this.CallStackSW.ResetUp();
        switch (logType)
        {
            // After an exception backing out no longer closes the panel. Nothing here sets the
            // flag back, so later errors of any kind keep it off.
            case LogType.Exception:
                this.CanCloseWhenBacking = false;
                break;
        }
        this.Show(new object[0]);
    }

    public void OnOKCB(GameObject obj)
    {
        this.Hide(false);
    }

    public void OnQuitCB(GameObject obj)
    {
        // Quits the whole application, not just this panel.
        Application.Quit();
    }
}
