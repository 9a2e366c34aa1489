/*
 * Switches between child views one per frame from a queue of requested changes, with an optional
 * timed transition and a back stack. Callers post changes with PostViewChange or
 * PostViewChangeBack, or save the current view with BackupView; Update takes one queued request
 * per frame, resolves the view by name, and either starts a matching ViewTransition or activates
 * the view at once. While a transition runs, Update only advances it, and the queue waits until it
 * ends. Views are collected from the children in BindServices and deactivated there, and LoadGame
 * and UnloadGame pass the game lifecycle on to each of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class ViewManager : _Manager, IService, IViewService
{
    /// <summary>
    /// Configured transitions; Update picks the first one whose From and To GameObjects match the
    /// current and target views and whose Duration is positive.
    /// </summary>
    public ViewTransition[] Transitions;
    
    // Each entry in the queue is either a view to transition to, or the go-back command.
    private Queue<Operation> pendingViewChanges = new Queue<Operation>();
    /// <summary>
    /// Back stack of saved views with their parameters, filled by BackupView and popped by
    /// PostViewChangeBack and by the static-view handling in Update.
    /// </summary>
    private Stack<Operation> stack = new Stack<Operation>();
    private ICameraService cameraService;
    /// <summary>
    /// Maps each view to its GameObject, which is what ViewTransition.From and To are compared
    /// against.
    /// </summary>
    private Dictionary<IView, GameObject> views;
    
    public ViewManager()
    {
        this.Name = (StaticString)"ViewManager"; // StaticString:implicit(string) => StaticString
    }

    public IView CurrentView { get; private set; }
    public IView LastView { get; private set; }
    /// <summary>
    /// Non-null only during ActivateView, while the old view is deactivated and the new one
    /// activated.
    /// </summary>
    public IView PendingView { get; private set; }
    private ViewTransition Transition { get; set; }
    
    #region -- PUBLIC --
    
    public void BackupView()
    {
        if(null != this.CurrentView)
        {
            Operation operation = new Operation {
                Name = (string)this.CurrentView.Name, // StaticString:explicit(StaticString) => string
                Parameters = this.CurrentView.Parameters
            };
            // Each call pushes a new entry even if the same view is already on top, so going back
            // may return to a duplicate.
            this.stack.Push(operation);
            Diagnostics.Log("[ViewManager] BackupView: backing up '" + (string)this.CurrentView.Name + "'.", details: this.stack.Count.ToString()); // StaticString:explicit(StaticString) => string
        }
    }
    
    public IView FindByName(string name)
    {
        foreach(var pair in this.views) {
            if(pair.Key.Name.Equals(name)) {
                return pair.Key;
            }
        }
        
        return null;
    }

    public void Flush()
    {
        this.stack.Clear();
    }
    
    public override void LoadGame()
    {
        base.LoadGame();
        
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.Game);

        // Inform each view.
        foreach(_View view in this.views.Keys)
        {
            view.LoadGame();
            Diagnostics.Assert(view.IsGameLoaded, "[ViewManager] LoadGame: view '" + (string)view.Name + "' failed to load game."); // StaticString:explicit(StaticString) => string
        }
    }

    public void PostViewChange(StaticString name, params object[] parameters)
    {
        // Null or empty names are ignored; the request is only queued and takes effect on a later
        // Update, one per frame.
        if(!string.IsNullOrEmpty((string)name)) {
            if(parameters.Length > 0) {
            Hero validHero = parameters[0] as Hero;
            if(null != validHero) {
                print("Posting view change with a valid hero");
            }
            }
            Operation operation = new Operation {
                Name = (string)name, // StaticString:explicit(StaticString) => string
                Parameters = parameters
            };
            this.pendingViewChanges.Enqueue(operation);
        }
    }
    
    /// <summary>
    /// Returns false and queues nothing when the stack is empty; otherwise the popped view is
    /// re-entered with the parameters saved at backup.
    /// </summary>
    public bool PostViewChangeBack()
    {
        if(0 < this.stack.Count)
        {
            Operation operation = this.stack.Pop();
            this.pendingViewChanges.Enqueue(operation);
            Diagnostics.Log("[ViewManager] PostViewChangeBack: backing up to '" + operation.Name + "'.", details: this.stack.Count.ToString());
            return true;
        }
        return false;
    }
    
    public bool PostViewChangeBack(StaticString name, params object[] parameters)
    {
        if(0 < this.stack.Count)
        {
            Operation operation = this.stack.Pop();
            this.pendingViewChanges.Enqueue(operation);
            Diagnostics.Log("[ViewManager] PostViewChangeBack: backing up to '" + operation.Name + "'.", details: this.stack.Count.ToString());
            return true;
        }
        else
        {
            // With an empty stack the named view is queued as a normal change, but the method
            // still returns false.
            PostViewChange(name, parameters);
        }
        return false;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.Game);
        
        // Inform each view.
        foreach(_View view in this.views.Keys)
        {
            view.UnloadGame();
            Diagnostics.Assert(false == view.IsGameLoaded, "[ViewManager] UnloadGame: view '" + (string)view.Name + "' failed to unload game."); // StaticString:explicit(StaticString) => string
        }
    }

    #endregion -- PUBLIC --

    #region -- PROTECTED --
    
    protected override void Awake()
    {
        base.Awake();
    }

    protected override IEnumerator BindServices()
    {
        yield return base.StartCoroutine(base.BindService<ICameraService>(delegate(ICameraService service) {
            this.cameraService = service;
        }));
        
        yield return base.StartCoroutine(base.BindService<IGameManagementService>());
        
        _Services.AddService<IViewService>(this);
        
        // Passing true includes inactive children, so views already disabled in the hierarchy are
        // found too; each is then deactivated so none starts active.
        _View[] views = base.GetComponentsInChildren<_View>(true);
        this.views = new Dictionary<IView, GameObject>();
        foreach(_View view in views)
        {
            Diagnostics.Assert(view is IView);
            this.views.Add(view, view.gameObject);
            view.Activate(false);
        }
        
        Diagnostics.Assert(0 != this.views.Count,
                           "ViewManager could not locate any view within its hierarchy.",
                           "At least one view is expected; in the form of a child 'GameObject' containing a behaviour that implements the 'IView' interface.");
        
        base.BindServices();
    }
    
    protected virtual void Update()
    {
        if(null != this.Transition)
        {
            UpdateTransition();
        }
        else if(0 != this.pendingViewChanges.Count)
        {
            // Requests are handled one per frame and only when no transition is running.
            Operation operation = this.pendingViewChanges.Dequeue();
            
            IView target = null;
            Diagnostics.Assert(0 != this.views.Count);
            foreach(var pair in this.views) {
                if(pair.Key.Name == (StaticString)operation.Name) { // StaticString:==(StaticString, StaticString) => bool
                    target = pair.Key;
                    break;
                }
            }
            // An unknown name is logged and dropped, and the current view stays active.
            if(null == target)
            {
                Diagnostics.LogError(string.Format("Attempting to switch to the view '{0}' that was not found.", operation.Name));
                return;
            }
            
            // If the target is 'static'...
            if(target.Static)
            {
                // ... look to see if it is on the stack... if so, pop back to it...
                int index = 0;
                // Stack enumeration starts at the top, so index counts from the newest entry. For
                // example, with a count of 4 and a match at index 1, the loop pops 1 entry so the
                // match is on top.
                foreach(Operation element in this.stack)
                {
                    // Returning right after popping matters: the stack was modified during
                    // foreach, and the enumerator would throw if iteration went on.
                    if((StaticString)element.Name == target.Name) { // StaticString:==(StaticString, StaticString) => bool
                        // collapse the stack.
                        for(; 0 < index; --index) {
                            this.stack.Pop();
                        }
                        Diagnostics.Log("[ViewManager] PostViewChange: popping back to static '" + (string)target.Name + "'...", details: this.stack.Count.ToString()); // StaticString:explicit(StaticString) => string
                        // The index loop leaves the match on top; PostViewChangeBack pops it and
                        // queues it with its saved parameters, so the requested parameters are not
                        // used. On the next pass the target is activated normally unless another
                        // entry of that name remains deeper in the stack.
                        PostViewChangeBack();
                        return;
                    }
                    ++index;
                }
            }
            
            // Do we have an existing transition to use?
            if(null != this.CurrentView)
            {
                GameObject currentViewGameObject = this.views[this.CurrentView];
                GameObject targetViewGameObject = this.views[target];
                
                // Find a matching valid/non-zero-length transition.
                foreach(ViewTransition transition in this.Transitions)
                {
                    if(transition.From == currentViewGameObject &&
                       transition.To == targetViewGameObject &&
                       0.0f < transition.Duration)
                    {
                        BeginTransition(transition, target, operation.Parameters);
                        // While Transition is set, Update only advances it, and EndTransition
                        // later activates the target.
                        return; // defer until next update
                    }
                }
            }

            // Otherwise, activate the view immediately.
            ActivateView(target, operation.Parameters);
        }
    }
    
    #endregion -- PROTECTED --
    
    #region -- PRIVATE --
    
    private void ActivateView(IView view, object[] parameters)
    {
        Diagnostics.Assert(null != view);
        
        // Tooltips are reset before switching so that none left over from the old view stays
        // shown.
        AGEmanager.Instance.ResetTooltip();
        this.PendingView = view;
        // LastView records the view being replaced and is deactivated before the new one is
        // activated.
        this.LastView = this.CurrentView;
        if(null != this.LastView) {
            this.LastView.Activate(false);
        }
        this.CurrentView = view;
        this.CurrentView.Activate(true, parameters);
        this.PendingView = null;
        
        // Focus is deferred to a coroutine that waits for the view to finish loading.
        base.StartCoroutine("FocusViewAsync");
    }
    
    private void BeginTransition(ViewTransition transition, IView target, object[] parameters)
    {
        Diagnostics.Assert(null != transition);
        Diagnostics.Assert(null != target);
        Diagnostics.Assert(null == this.Transition);
        Diagnostics.Assert(null != this.CurrentView);
        
        this.Transition = transition;
        this.Transition.BeginTransition(target, parameters);

        // The outgoing view loses focus while the transition plays and is deactivated only when
        // EndTransition activates the target.
        this.CurrentView.Focus(false);

        // activate our transition target so that it can drive the animation
        this.Transition.Target.Activate(true);
    }
    
    private void EndTransition()
    {
        Diagnostics.Assert(null != this.Transition);
        Diagnostics.Assert(null != this.Transition.Target);
        
        ActivateView(this.Transition.Target, this.Transition.Parameters);
        
        this.Transition.EndTransition();
        // Clearing Transition lets Update take queued requests again on the next frame.
        this.Transition = null;
    }

    private IEnumerator FocusViewAsync()
    {
        // CurrentView is read again on each frame, so if another view was activated meanwhile, the
        // newer view is the one that gets focus.
        while(false == this.CurrentView.IsLoaded)
            yield return null;
        
        this.CurrentView.Focus(true);
    }
    
    private void UpdateTransition()
    {
        Diagnostics.Assert(null != this.Transition);
        Diagnostics.Assert(null != this.Transition.Target);
        
        // first - update our transition
        this.Transition.Update(Time.deltaTime);
        
        // transition is over, continue on with our requested view change
        if(this.Transition.IsFinished)
        {
            EndTransition();
        }
    }
    
    #endregion -- PRIVATE --
    
    #region -- IService --
    
    bool IService.Ready {
        get {
            return (base.Ready);
        }
    }

    #endregion -- IService --
    
    #region -- Class --
    
    /// <summary>
    /// A queued or stacked request: the view's name and the parameters to pass to Activate.
    /// </summary>
    private class Operation
    {
        public string Name;
        public object[] Parameters;
    }
    
    #endregion -- Class --
}
