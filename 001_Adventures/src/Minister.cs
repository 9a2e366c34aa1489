/*
 * Provides the base for AI ministers, which are layers of an AI_Master that run behaviour trees as
 * coroutines. Process goes through the queued TreeInstance entries in order, ticking each tree
 * until its result is no longer Running, then clears the queue. Trees therefore have to be queued
 * before Process runs. Index and Priority are saved as XML attributes.
 */
using Cyrotor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;
public abstract class Minister : AILayer
{
    public Minister(AI_Master parent) : base(parent)
    {
        // -1 marks a minister that has not yet been given an index.
        this.Index = -1;
    }
    public abstract string Name { get; }
    public int Index { get; set; }
    public float Priority { get; set; }
    public override IEnumerator BeginProcess()
    {
        Diagnostics.Assert(!this.Empire.IsEliminated);
        yield return null;
        yield break;
    }
    public override IEnumerator Process()
    {
        int index = 0;
        while (index < this.processedTrees.Count)
        {
            TreeNode tree = this.processedTrees[index].Tree;
            TreeContext context = this.processedTrees[index].Context;
            while (true)
            {
                tree.Tick(context);
                TreeNode.TreeResult? treeResult = tree.LastTreeResult;
                TreeNode.TreeResult valueOrDefault = treeResult.GetValueOrDefault();
                // Ticking continues only while the last result is present and Running; a null
                // result ends it just like a finished tree.
                if (!(valueOrDefault == TreeNode.TreeResult.Running & treeResult != null))
                {
                    break;
                }
                // Yielding StopPropagation between ticks spreads a running tree over several
                // coroutine steps.
                yield return Coroutine.CoroutineOrder.StopPropagation;
            }
            yield return null;
            index++;
        }
        this.processedTrees.Clear();
        yield return null;
        yield break;
    }
    public override IEnumerator EndProcess()
    {
        yield return null;
        yield break;
    }
    public override void ReadXmlAttributes(XmlReader reader)
    {
        base.ReadXmlAttributes(reader);
        this.Index = int.Parse(reader.GetAttribute("Index"));
        this.Priority = float.Parse(reader.GetAttribute("Priority"));
    }
    public override void WriteXml(XmlWriter writer)
    {
        base.WriteXml(writer);
        writer.WriteAttributeString("Index", this.Index.ToString());
        // The "R" round-trip format lets float.Parse in ReadXmlAttributes restore the exact
        // Priority.
        writer.WriteAttributeString("Priority", this.Priority.ToString("R"));
    }
    /// <summary>
    /// Process consumes this queue in order and clears it afterwards.
    /// </summary>
    protected List<TreeInstance> processedTrees = new List<TreeInstance>();
    public class StarSystemHolder
    {
        public StarSystem StarSystem;
        public float Score;
    }
    protected struct TreeInstance
    {
        public TreeNode Tree;
        public TreeContext Context;
    }
}
