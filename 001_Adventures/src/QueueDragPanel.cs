/*
 * Draws a floating copy of a construction queue item that follows the cursor while the player
 * drags that item to a new rank, then posts the move order. Load builds the copy from the prefab
 * and sizes the panel around it, and Bind attaches the panel to a star system and its construction
 * queue. A drag runs Arm, which copies the item's labels and records its starting rank, then
 * Moving on each update, then ValidateDrag or CancelDrag. A change to the queue, a refresh of the
 * star system, or the end of a turn cancels any drag, and no order is posted between TurnFinishing
 * and TurnBegun.
 */
using UnityEngine;

public class QueueDragPanel : _Panel
{
    /// <summary>
    /// Instantiated once in Load; the prefab must carry both an AGEcontrol and a QueueItem
    /// component.
    /// </summary>
    public Transform QueueItemPrefab;
    /// <summary>
    /// The floating copy shown under the cursor; referenceQueueItem is the real queue row being
    /// dragged and is null when no drag is active.
    /// </summary>
    private QueueItem queueItem;
    private QueueItem referenceQueueItem;
    private StarSystem starSystem;
    private ConstructionQueue currentConstructionQueue;
    /// <summary>
    /// Zero-based rank taken from the dragged row's one-based number label, so a label of "3" gives
    /// 2.
    /// </summary>
    private int initialRank;
    public float Margin = 4f;
    /// <summary>
    /// Set to false by TurnFinishing and back to true by TurnBegun; while it is false, ValidateDrag
    /// posts no order and only cancels the drag.
    /// </summary>
    private bool canPostOrder = true;

    public QueueDragStatus DragStatus { get;  private set; }

    public StarSystem StarSystem
    {
        get
        {
            return starSystem;
        }
        // Moves the refresh handler from the old system to the new one, so a system that is no
        // longer bound cannot cancel drags.
        set
        {
            if (starSystem != null)
            {
                starSystem.PropertiesRefreshed -= CurrentStarSystem_PropertiesRefreshed;
            }
            starSystem = value;
            if (starSystem != null)
            {
                starSystem.PropertiesRefreshed += CurrentStarSystem_PropertiesRefreshed;
            }
        }
    }

    public ConstructionQueue CurrentConstructionQueue
    {
        get
        {
            return currentConstructionQueue;
        }
        // Moves the change handler to the new queue; any change to the bound queue drops the drag,
        // because the recorded rank may no longer match.
        set
        {
            if (currentConstructionQueue != null)
            {
                currentConstructionQueue.CollectionChanged -= CurrentQueue_CollectionChanged;
            }
            currentConstructionQueue = value;
            if (currentConstructionQueue != null)
            {
                currentConstructionQueue.CollectionChanged += CurrentQueue_CollectionChanged;
            }
        }
    }

    #region _Panel implementation 
    public override void Load()
    {
        Transform itemTransf = Instantiate(QueueItemPrefab) as Transform;
        itemTransf.parent = AGEcontrol.transform;

        var itemAGE = itemTransf.GetComponent<AGEcontrol>();
        itemAGE.Init();

        queueItem = itemTransf.GetComponent<QueueItem>();
        // The panel is the item plus Margin on every side: with Margin 4 and an item 200 wide, the
        // panel is 208 wide and the item sits at (4, 4).
        AGEcontrol.Position.width = itemAGE.Position.width + (2f * Margin);
        AGEcontrol.Position.height = itemAGE.Position.height + (2f * Margin);
        itemAGE.Position.x = Margin;
        itemAGE.Position.y = Margin;

        // Higher Z order to draw the cursor icon
        this.AGEcontrol.Z = 0.99f;
        queueItem.AGEcontrol.Z = 0.99f;
        queueItem.TitleLabel.Z = 0.99f;
        queueItem.ImageLabel.Z = 0.99f;
        queueItem.TurnsLabel.Z = 0.99f;
        queueItem.NumberLabel.Z = 0.99f;
        queueItem.HourglassLabel.Z = 0.99f;

        // The panel starts hidden with no drag state, so nothing shows until Moving is called.
        CancelDrag();
    }

    public override void LoadGame()
    {
        base.LoadGame();
        var gameService = _Services.GetService<IGameService>();
        // These turn hooks drive canPostOrder; UnloadGame removes them and also unbinds the queue
        // and system handlers.
        gameService.TurnFinishing += GameService_TurnFinishing;
        gameService.TurnBegun += GameService_TurnBegun;
    }

    public override void UnloadGame()
    {
        var gameService = _Services.GetService<IGameService>();
        gameService.TurnFinishing -= GameService_TurnFinishing;
        gameService.TurnBegun -= GameService_TurnBegun;
        this.Unbind();
        base.UnloadGame();
    }
    #endregion

    #region Bind & Unbind
    public void Bind(StarSystem starSystem)
    {
        StarSystem = starSystem;
        var departmentOfIndustry = StarSystem.Empire.DepartmentOfIndustry;
        CurrentConstructionQueue = departmentOfIndustry.GetConstructionQueueByStarSystem(StarSystem);
        if (CurrentConstructionQueue == null)
        {
            string message = string.Format("[QueuePanel] Bind: unable to retrieve the construction queue of the star system ({0}).",
                                            StarSystem.LocalizedName);
            Diagnostics.LogError(message);
        }

        CancelDrag();
    }

    public void Unbind()
    {
        CurrentConstructionQueue = null;
        StarSystem = null;
    }
    #endregion
  
    #region Public API
    public void Arm(QueueItem item)
    {
        // Only marks the drag as armed and fills the copy. The panel stays hidden until Moving,
        // and the copy's clear and buyout buttons are hidden.
        DragStatus = QueueDragStatus.ARMED;
        queueItem.TitleLabel.Text = item.TitleLabel.Text;
        queueItem.ImageLabel.Image = item.ImageLabel.Image;
        queueItem.TurnsLabel.Text = item.TurnsLabel.Text;
        queueItem.NumberLabel.Text = item.NumberLabel.Text;
        queueItem.ClearButton.Visible = false;
        queueItem.BuyoutButton.Visible = false;

        referenceQueueItem = item;
        // int.Parse throws if the row's number label is not a plain integer.
        initialRank = int.Parse(item.NumberLabel.Text) - 1;
    }

    public void Moving()
    {
        Show();
        // Centres the panel on the cursor: with the cursor at x 500 and a panel 208 wide, x
        // becomes 396.
        AGEcontrol.Position.x = (AGEmanager.Instance.Cursor.x - (0.5f * AGEcontrol.Position.width));
        AGEcontrol.Position.y = (AGEmanager.Instance.Cursor.y - (0.5f * AGEcontrol.Position.height));
        AGEcontrol.SetPrivatePosition(AGEcontrol.Position);

        DragStatus = QueueDragStatus.MOVED;

        if (referenceQueueItem != null)
        {
            // Called on every move, so the original row's clear and buyout buttons have their
            // interaction reset for the whole drag.
            referenceQueueItem.ClearButton.ResetInteraction();
            referenceQueueItem.BuyoutButton.ResetInteraction();
        }
    }

    public void CancelDrag()
    {
        Hide();
        DragStatus = QueueDragStatus.NONE;
        referenceQueueItem = null;
    }

    public void ValidateDrag(int newRank)
    {
        // Dropping an item on its own rank posts nothing. Every path ends in CancelDrag.
        if (canPostOrder && newRank != initialRank)
        {
            var departmentOfIndustry = starSystem.Empire.DepartmentOfIndustry;
            // A rank of -1 means a drop past the list, which moves the item to the last index:
            // with a queue of 5, the target is 4.
            if (newRank == -1)
            {
                departmentOfIndustry.OrderMoveConstruction(starSystem, initialRank, CurrentConstructionQueue.Length - 1);
            }
            else
            {
                departmentOfIndustry.OrderMoveConstruction(starSystem, initialRank, newRank);
            }
        }

        CancelDrag();
    }
    #endregion
    #region Private Methods

    void CurrentQueue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
    {
        CancelDrag();
    }

    void CurrentStarSystem_PropertiesRefreshed(object sender)
    {
        CancelDrag();
    }

    void GameService_TurnBegun(IGameService gameService)
    {
        canPostOrder = true;
    }

    void GameService_TurnFinishing(IGameService gameService)
    {
        canPostOrder = false;
        // Only a drag that is armed or moving needs cancelling; a drag that is already inactive is
        // left alone.
        if (DragStatus != QueueDragStatus.NONE)
        {
            this.CancelDrag();
        }
    }
    #endregion
}
