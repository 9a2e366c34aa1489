/*
 * Shows and edits one planet's population as a ring of PopulationBlock segments and acts as drag
 * source and drop target for moving population between colonized planets. The Planet setter hooks
 * refresh events of the planet and its star system; each refresh rebuilds block count and status
 * from Population and MaxPopulation, so Planet must be set before Start. During a drag, source and
 * target each hold a DraggedPopulationOnMe count written into their planets' Population and shown
 * as highlighted blocks; Drop turns the result into a transfer order. Turn events block drags
 * while a turn ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public class PopulationController : _DragDropBehaviour
{
    /// <summary>
    /// Upper bound for MaxPopulation, checked once in Start.
    /// </summary>
    private const int MaxBlocks = 14;
	
	private const float DeltaAngle = 18.0f; // 360 / 20

	public UnityEngine.Object PopulationBlockPrefab;

    /// <summary>
    /// Population held in flight for this controller during a drag; UpdateBlocksStatut subtracts it
    /// from the planet's rounded Population to get BasePopulation and shows it as Highlighted
    /// blocks.
    /// </summary>
    private int draggedPopulationOnMe = 0;
    private IGameService gameService;
    private Planet planet;
    private Transform populationBlockParent;
    private List<PopulationBlock> populationBlocks = new List<PopulationBlock>();
    /// <summary>
    /// Cleared when a turn is finishing and set again when the next turn begins; ValidateData
    /// refuses drops while it is false.
    /// </summary>
    private bool canModifyPopulation = true;

    public int BasePopulation = 3;
    public int MaxPopulation = 6;

    public int DraggedPopulationOnMe
    {
        get { return draggedPopulationOnMe; }
        set { draggedPopulationOnMe = value; }
    }

    public Planet Planet
    {
        get { return planet; }
        set
        {
            // The old planet's handlers are removed before the new ones are added, so assigning
            // null, as OnDestroy does, detaches this controller from both events.
            if (null != planet)
            { 
                Planet.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(Planet_PropertiesRefreshed);

                if (Planet.StarSystem != null)
                    Planet.StarSystem.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(StarSystem_PropertiesRefreshed);
            }
            planet = value;
            if (null != planet)
            { 
                Planet.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(Planet_PropertiesRefreshed);
                
                if (Planet.StarSystem != null)
                    Planet.StarSystem.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(StarSystem_PropertiesRefreshed);
            }
        }
    }

    public void BeginPopulationDrag(int index)
    {
        // Get the number of population moved = [baseValue - index + 1 - 1] 
        // the max number of population moved is BasePopulation - 1 (bc population is the minimum of 1)
        DraggedPopulationOnMe = Mathf.Min(BasePopulation - 1, BasePopulation - index);
        AGEmanager.Instance.ForceTooltip("PopulationDrag:" + DraggedPopulationOnMe.ToString(), this.Planet, true, 0f);
        Planet.StarSystem.RefreshProperties(false);
    }

    public void EndPopulationDrag( bool hasTarget)
    {
        // Writes base plus whatever is still held back into Population and clears the held count;
        // when a target existed no refresh is requested here.
        Planet.SetPropertyBaseValue("Population", (float)(BasePopulation + DraggedPopulationOnMe));
        DraggedPopulationOnMe = 0;
        AGEmanager.Instance.ResetTooltip();
        if( ! hasTarget)
            Planet.StarSystem.RefreshProperties(false);
    }
    
    public void EnterPopulationBlock()
    {
        OnDragEnter();
    }
    
    public void ExitPopulationBlock()
    {
        OnDragExit();
    }
    
    public void DropPopulationBlock()
    {
        Drop();
    }
    
    protected virtual void OnDestroy()
    {
        // Going through the setter also unsubscribes the planet and star system refresh handlers.
        Planet = null;
        populationBlockParent = null;
        populationBlocks = null;

        IGameService gameService = _Services.GetService<IGameService>();
        gameService.TurnFinishing -= new GameManager.EventHandler(Gameservice_TurnFinishing);
        gameService.TurnBegun -= new GameManager.EventHandler(Gameservice_TurnBegun);
    }

    /// <summary>
    /// Runs on the target controller, reached through its block's Drop; the transfer is only
    /// ordered when ValidateData accepts the drag data.
    /// </summary>
    protected override void Drop()
    {
        if (IsDragging && ValidateData())
        {
            PopulationController sourceParent = Data[1] as PopulationController;
            
            Empire empire = planet.StarSystem.Empire;
            Diagnostics.Assert( null != empire, "[[PopulationController] The Empire cannot be null.");
            
            // The two amounts passed are each side's BasePopulation plus its DraggedPopulationOnMe
            // at drop time.
            empire.DepartmentOfTheInterior.OrderPopulationTransfer( Planet.StarSystem, sourceParent.Planet, Planet, sourceParent.BasePopulation + sourceParent.draggedPopulationOnMe, BasePopulation + draggedPopulationOnMe);

            // The amount accepted here is moved onto the source's held count and cleared on this
            // side before Population is rewritten.
            sourceParent.DraggedPopulationOnMe += DraggedPopulationOnMe;

            DraggedPopulationOnMe = 0;
			Planet.SetPropertyBaseValue("Population", (float)(BasePopulation + DraggedPopulationOnMe));
            
            // Disable the population function in the planet's system
            Planet.StarSystem.SystemAI.AIBlackboard.AddMessage( new AIMessage( null, AI_System.Message.PopulationEnable, AIMessage.AIMessageType.Request, 1, 1, new object[] {false}));
            Planet.StarSystem.RefreshLocalProperties( false);
        }
        base.Drop();
    }

    protected override IEnumerator Start()
    {
        // MaxPopulation is only overwritten from the planet inside UpdateBlocksStatut below, so
        // this check sees the inspector value.
        Diagnostics.Assert( MaxPopulation <= MaxBlocks, "[PopulationController] The PopulationMax is over the maximum number of block available.");
        // Blocks are parented under a sibling named "PopulationBlocks" of this object, not under
        // this object itself.
        populationBlockParent = transform.parent.Find("PopulationBlocks");
        // Reads planet directly, so Planet must already be assigned when Start runs.
        UpdateBlocksStatut();
        
		IGameService gameService = _Services.GetService<IGameService>();
		gameService.TurnFinishing += new GameManager.EventHandler(Gameservice_TurnFinishing);
		gameService.TurnBegun += new GameManager.EventHandler(Gameservice_TurnBegun);

        return base.Start();
    }

    protected override void OnDragEnter()
    {
    	base.OnDragEnter();

        // Data is the pair built by PopulationBlock.GetDragData: the moved count and the source
        // controller.
        int value = (int)Data[0];
        PopulationController source = Data[1] as PopulationController;
        Diagnostics.Assert( null != source, "[PopulationController] Cannot get the source of drag from _DragDropBehaviour.Datas[1]");

    	// Overflow goes back to the source: base 4, max 6 and value 3 give tooMuch 1, so this
    	// planet holds 2, the source keeps 1, and Population here becomes 6.
    	if (BasePopulation + value > MaxPopulation) 
        {
            int tooMuch = BasePopulation + value - MaxPopulation;
            source.DraggedPopulationOnMe = tooMuch;
            DraggedPopulationOnMe = value - tooMuch;
        } 
        else 
        {
            DraggedPopulationOnMe = value;
            source.DraggedPopulationOnMe = 0;
        }

		Planet.SetPropertyBaseValue("Population", (float)(BasePopulation + DraggedPopulationOnMe));
        source.Planet.SetPropertyBaseValue("Population", (float)(source.BasePopulation + source.DraggedPopulationOnMe));
        Planet.StarSystem.RefreshProperties( false);
    }
    
    protected override void OnDragExit()
    {
        base.OnDragExit();

        int value = (int)Data[0];
        PopulationController source = Data[1] as PopulationController;
        Diagnostics.Assert( null != source, "[PopulationController] Cannot get the source of drag from _DragDropBehaviour.Datas[1]");

        // Undoes OnDragEnter: the whole dragged value returns to the source and this planet goes
        // back to its base.
        source.DraggedPopulationOnMe = value;
        DraggedPopulationOnMe = 0;

        Planet.SetPropertyBaseValue("Population", (float)(BasePopulation + DraggedPopulationOnMe));
        source.Planet.SetPropertyBaseValue("Population", (float)(source.BasePopulation + source.DraggedPopulationOnMe));
        
        Planet.StarSystem.RefreshProperties(false);
    }

    protected override bool ValidateData()
    {
        if (null != Data && Data.Length == 2)
        {
            PopulationController sourceParent = Data[1] as PopulationController;

            return (canModifyPopulation && sourceParent != null && sourceParent != this && this.Planet.IsColonized && sourceParent.Planet.IsColonized);
        }
        return false;
    }

    private void UpdateBlocksStatut()
    {
		float population = planet.GetPropertyValue(SimulationObjectProperties.Population);
		float maxPopulation = planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation);

		// Example: Population 5 with 2 held gives BasePopulation 3.
		BasePopulation = Mathf.RoundToInt(population) - draggedPopulationOnMe;
		MaxPopulation = Mathf.RoundToInt(maxPopulation);


		// Adjust the populationBlocks list
		if (populationBlocks.Count > MaxPopulation)
		{
			// Removing from the end and spawning at index Count keeps each block's Index equal to
			// its list position.
			while( populationBlocks.Count > MaxPopulation)
			{
				int lastBlockIndex = populationBlocks.Count - 1;
				DestroyImmediate(populationBlocks[lastBlockIndex].gameObject);
				populationBlocks.RemoveAt( lastBlockIndex);
			}
		}
		else
		{

			while( populationBlocks.Count < MaxPopulation)
			{
				SpawnBlock( populationBlocks.Count);
			}
		}

        ISessionService playerService = _Services.GetService<ISessionService>();
        // Blocks of uncolonized planets and of other empires' planets are all shown Unhabited.
        bool isLocalEmpire = planet.IsColonized && this.Planet.StarSystem.Empire == playerService.LocalPlayer.Empire; 

        if (!isLocalEmpire)  
        {
            for (int i = 0; i < MaxPopulation; i++)
            {
                populationBlocks[i].Status = PopulationBlock.BlockStatus.Unhabited;
            }
        } 
        else 
        {

            // Update their statut
            for( int i = 0; i < MaxPopulation; i++)
            {
                // With BasePopulation 3, 2 held and MaxPopulation 8, blocks 0-2 are Checked, 3-4
                // Highlighted and 5-7 Unchecked.
                if( i < BasePopulation)
                    populationBlocks[i].Status = PopulationBlock.BlockStatus.Checked;
                else if( i < BasePopulation + draggedPopulationOnMe)
                    populationBlocks[i].Status = PopulationBlock.BlockStatus.Highlighted;
                else
                    populationBlocks[i].Status = PopulationBlock.BlockStatus.Unchecked;
            }
        }
    }

    private void SpawnBlock( int i)
    {
        float angle = i * DeltaAngle;

        // Instantiate the block
        GameObject gameObject = Instantiate( PopulationBlockPrefab) as GameObject;
        Diagnostics.Assert( gameObject != null, "[PopulationController] Cannot spawn the PopulationBlock with index : " + i);

        gameObject.transform.parent = populationBlockParent;
        gameObject.transform.localPosition = Vector3.zero;

        // Each block is turned one DeltaAngle further around Y; 14 blocks at 18 degrees cover 252
        // degrees of the ring.
        gameObject.transform.Rotate( new Vector3( 0, -angle, 0));
        // Assigning transform.parent keeps the world transform, so the local position is reset and
        // the prefab's local scale restored afterwards.
        gameObject.transform.localScale = (PopulationBlockPrefab as GameObject).transform.localScale;

        // Initialize the PopulationBlock script
        PopulationBlock populationBlock = gameObject.GetComponent<PopulationBlock>();
        Diagnostics.Assert( populationBlock != null, "[PopulationController] Cannot get the PopulationBlock script on prefab : " + i);
        
        populationBlock.Index = i;
        populationBlock.Parent = this;
        populationBlocks.Add( populationBlock);

        // Set layer
        gameObject.SetLayerRecursively(transform.parent.gameObject.layer);

    }

    private void StarSystem_PropertiesRefreshed(object sender)
    {
        UpdateBlocksStatut();
    }
    
    private void Planet_PropertiesRefreshed(object sender)
    {
        UpdateBlocksStatut();
    }

    private void Gameservice_TurnBegun(IGameService gameService)
	{
        canModifyPopulation = true;
	}

	/// <summary>
	/// Ending a turn blocks new drops and cancels a drag in progress; Gameservice_TurnBegun allows
	/// them again.
	/// </summary>
	private void Gameservice_TurnFinishing(IGameService gameService)
	{
        canModifyPopulation = false;
        
        // To prevent drag issue
        if (IsDragging)
            CancelDrag();
	}
}
