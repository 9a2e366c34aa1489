/*
 * Provides a debug-build control for the shared network emulator. Start resets latency to zero.
 * Each frame, Update changes latency from hotkeys and calls the emulator's Update, which is what
 * releases delayed messages. OnGUI draws the current latency and a bar of pending messages on
 * screen. Every method checks IsDebugBuild, so outside debug builds nothing happens.
 */
using UnityEngine;
using Steamworks;
using NetworkEmulation;

public class NetworkEmulationController : MonoBehaviour {
  NetworkEmulator emulator;

  private void Start () {
    if(NetworkManager.IsDebugBuild){
      Diagnostics.Log("[NetEmu] Initialize");
      emulator = NetworkEmulator.Instance;
      emulator.Settings.Latency = 0;
    }//IsDebugBuild

  }//Start

  private void OnApplicationQuit()
  {
    if(NetworkManager.IsDebugBuild)
      Diagnostics.Log("[NetEmu] Stop");
  }//OnApplicationQuit

  private void Update()
  {
    if(NetworkManager.IsDebugBuild){
      int latency = emulator.Settings.Latency;

      // Some hotkeys just for testing...
      if (Input.GetKeyUp(KeyCode.KeypadPlus) || Input.GetKeyUp(KeyCode.F10))
      { latency += 100; }
      if (Input.GetKeyUp(KeyCode.KeypadMinus) || Input.GetKeyUp(KeyCode.F9))
      { latency -= 100; }
      // Reset is checked last, so pressing it in the same frame as a plus or minus key leaves
      // latency at zero.
      if (Input.GetKeyUp(KeyCode.Keypad0) || Input.GetKeyUp(KeyCode.F8))
      { latency = 0; }

      // The value cannot go below zero: pressing minus at 0 gives -100, which becomes 0.
      latency = latency >= 0 ? latency : 0;

      // Update the emulation settings only if the new value is different...
      if (emulator.Settings.Latency != latency) 
      {
        emulator.Settings.Latency = latency;
        Diagnostics.Log("[NetEmu] settings.latency=" + latency);
      }
      
      emulator.Update();

    }// IsDebugBuild

  }//Update

  private void OnGUI()
  {
    
    if(NetworkManager.IsDebugBuild){
      GUI.Box(new Rect(Screen.width - 155, 0, 155, 50), string.Empty);
      GUI.Label(new Rect(Screen.width - 150, 5, 150, 25), "Settings.Latency=" + emulator.Settings.Latency);
  
      string guiLabelPending = string.Empty;

      // Show number of pending messages...
      for (int i = 0; i < emulator.PendingMessages; i++) guiLabelPending += "|";

      GUI.Label(new Rect(Screen.width - 150, 25, 150, 25), guiLabelPending);
    }
    
  }//OnGUI
  
}
