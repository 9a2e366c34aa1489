/*
 * Draws a colored circle at each star system the local player's alliance has explored, and fades
 * all circles together through one global shader value. LoadGame subscribes to every empire's
 * exploration and star-system collection events and to diplomatic status changes, then creates
 * circles for systems already explored; UnloadGame removes the same subscriptions. Each circle is
 * parented to its star system's GameObject and stored on that object's StarSystemCursorTarget. The
 * handlers test that stored Circle to avoid making a second one. Owned systems take the owner's
 * color; unowned ones get white or UnexploredSystemColor, depending on which path creates them.
 */
using System.ComponentModel;
using UnityEngine;


/// <summary>
/// Represents the circle layer of the galaxy
/// </summary>
public class CircleLayer : Layer
{
    #region Fields
    public Object CirclePrefab;
    /// <summary>
    /// Handed to each star system's StarSystemCursorTarget together with its circle.
    /// </summary>
    public AnimationCurve RotationCircleDuringScaling;
    public Color UnexploredSystemColor = Color.white;
    /// <summary>
    /// Render queue of the colored circle material. It is lower than the occluder's queue, so
    /// colored circles are drawn before the black occluder circles.
    /// </summary>
    public int IndexCircles = 3037;
    public int IndexOccluderCircle = 3039;

    /// <summary>
    /// Opacity window for Fade: Progress is mapped linearly from Min onward by Length.
    /// </summary>
    public Range Range = new Range(0, 0.7f);
    #endregion

    #region Methods
    public override void Load(GalaxyView galaxyView)
    {
        base.Load(galaxyView);

        // Circles start fully transparent until Fade first runs.
        Shader.SetGlobalFloat("OpacityCircle", 0);
    }

    public override void LoadGame()
    {
        base.LoadGame();

        // LoadGame relies on the session's local player to decide which explored systems get a
        // circle.
        var sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);

        Player player = sessionService.LocalPlayer;
        Diagnostics.Assert(null != player);

        Diagnostics.Assert(null != GalaxyView);
        Diagnostics.Assert(null != GalaxyView.Galaxy);

        foreach (Empire empire in GalaxyView.Galaxy.Empires)
        {
            Diagnostics.Assert(null != empire);
            Diagnostics.Assert(null != empire.DepartmentOfTheInterior);

            // These three subscriptions must match the removals in UnloadGame exactly, or the
            // handlers keep firing after the layer is unloaded.
            empire.DepartmentOfTheInterior.SystemExplored += ExploredStarSystem;
            empire.DepartmentOfTheInterior.StarSystemsCollectionChanged += DepartmentOfTheInterior_StarSystemsCollectionChanged;
            empire.Galaxy.DiplomaticStatusChanged += Galaxy_DiplomaticStatusChanged;
        }

        // Update the star systems already discovered when the layer is loaded.
        foreach (StarSystem starSystem in GalaxyView.Galaxy.StarSystems)
        {
            // A system qualifies when any bit of its ExplorationBits overlaps the local empire's
            // alliance bits, so systems explored by allies also get circles.
            if (starSystem.ExplorationBits.AnyOn((int)player.Empire.AllianceBits.Bits))
            {
                // Unowned explored systems are white here, while ExploredStarSystem uses
                // UnexploredSystemColor for the same case.
                Color color = starSystem.Empire != null ? starSystem.Empire.Color : Color.white;
                CreateNewCircle(starSystem, color);
            }
        }
    }

    public override void UnloadGame()
    {
        bool ready = true;
        base.UnloadGame();

        var sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(ready == sessionService.Ready);

        Diagnostics.Assert(null != GalaxyView);
        Diagnostics.Assert(null != GalaxyView.Galaxy);

        foreach (Empire empire in GalaxyView.Galaxy.Empires)
        {
            Diagnostics.Assert(null != empire);
            Diagnostics.Assert(null != empire.DepartmentOfTheInterior);
            empire.DepartmentOfTheInterior.SystemExplored -= ExploredStarSystem;
            empire.DepartmentOfTheInterior.StarSystemsCollectionChanged -= DepartmentOfTheInterior_StarSystemsCollectionChanged;
            empire.Galaxy.DiplomaticStatusChanged -= Galaxy_DiplomaticStatusChanged;
        }
    }

    protected override void Fade()
    {
        // Example: with Range.Min 0, Progress 0.5 gives an opacity of half of Range.Length.
        float opacity = Progress * Range.Length + Range.Min;
        Shader.SetGlobalFloat("OpacityCircle", opacity);
    }

    private void CreateNewCircle(StarSystem starSystem, Color color)
    {
        Vector3 galaxySize = GalaxyView.Galaxy.Size;
        // The spawn position is normalized by the galaxy size, but it is overridden once the
        // circle is parented and its local position is zeroed.
        Vector3 position = new Vector3(starSystem.Position.x / galaxySize.x, 0, starSystem.Position.z / galaxySize.z);
        Diagnostics.Assert(CirclePrefab != null);
        GameObject circle = Object.Instantiate(CirclePrefab, position, Quaternion.identity) as GameObject;
        circle.transform.parent = GalaxyView.StarSystemGameObjects[starSystem.Index].transform;
        // Zeroing the local position after parenting centers the circle on its star system,
        // whatever the spawn position was.
        circle.transform.localPosition = Vector3.zero;
        circle.transform.localScale = Vector3.one;
        // Takes the galaxy view's layer so the circle is drawn by the same cameras as the rest of
        // the view.
        circle.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.LayerMaskName));
        Renderer renderer = circle.GetComponent<Renderer>();
        Diagnostics.Assert(renderer != null, "The circle has not renderer.");
        Diagnostics.Assert(renderer.materials != null && renderer.materials.Length == 2);
        // The circle prefab is expected to carry exactly two materials: the first is the black
        // occluder, the second carries the visible color. SetCircleColor relies on this order.
        circle.renderer.materials[0].SetColor("_CircleColor", new Color(0, 0, 0, 1));
        circle.renderer.materials[1].SetColor("_CircleColor", color);
        // Render queues decide draw order between the occluder and the colored circles of all
        // systems.
        circle.renderer.materials[0].renderQueue = IndexOccluderCircle;
        circle.renderer.materials[1].renderQueue = IndexCircles;
        StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[starSystem.Index]);
        // Storing the circle here is what every handler checks, through Circle == null or != null,
        // before creating, recoloring or destroying it.
        starSystemCursorTarget.Circle = circle;
        starSystemCursorTarget.RotationCircleDuringScaling = RotationCircleDuringScaling;
    }

    private void SetCircleColor(GameObject circle, Color color)
    {
        // Recolors only the second (colored) material. A circle without exactly two materials is
        // left unchanged.
        if (circle.renderer.materials.Length == 2)
        {
            circle.renderer.materials[1].SetColor("_CircleColor", color);
        }
    }

    void ExploredStarSystem(object sender, DepartmentOfTheInterior.SystemExploredEventArgs e)
    {
        Diagnostics.Assert(null != e);
        Diagnostics.Assert(null != e.StarSystem);

        // If the system is explored by the local player's alliance, creates its circle.
        var sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);

        Player player = sessionService.LocalPlayer;
        // Unlike LoadGame, this tests one system when it is reported explored, so circles appear
        // as exploration happens.
        if (e.StarSystem.ExplorationBits.AnyOn((int)player.Empire.AllianceBits.Bits))
        {
            StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[e.StarSystem.Index]);
            // Exploration can be reported again for a system that already has a circle; this check
            // prevents a duplicate.
            if (starSystemCursorTarget.Circle == null)
            {
                if (e.StarSystem.Empire != null)
                {
                    CreateNewCircle(e.StarSystem, e.StarSystem.Empire.Color);
                }
                else
                {
                    CreateNewCircle(e.StarSystem, UnexploredSystemColor);
                }
            }
        }
    }

    private void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        // Only additions and refreshes of a star system recolor an existing circle, to the new
        // owner's color or white. Removals do nothing, and no circle is created here.
        if (e.Action == CollectionChangeAction.Add || e.Action == CollectionChangeAction.Refresh)
        {
            if (e.Element is StarSystem)
            {
                StarSystem starSystem = e.Element as StarSystem;
                StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[starSystem.Index]);
                // Systems without a circle, meaning not yet explored by the alliance, are skipped.
                if (starSystemCursorTarget.Circle != null)
                {
                    Color color = starSystem.Empire != null ? starSystem.Empire.Color : Color.white;
                    SetCircleColor(starSystemCursorTarget.Circle, color);
                }
            }
        }
    }

    private void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
    {
        // Gaining an alliance: only changes involving the local empire, on either side, are
        // handled. Other pairs return immediately.
        if (newStatus.Name == DiplomaticStatusDatatableElement.Alliance)
        {
            ISessionService sessionService = _Services.GetService<ISessionService>();
            Empire selectedPlayerEmpire = null;
            if (sessionService.LocalPlayer.Empire == empire)
            {
                selectedPlayerEmpire = empire;
            }
            else if (sessionService.LocalPlayer.Empire == otherEmpire)
            {
                selectedPlayerEmpire = otherEmpire;
            }
            if (selectedPlayerEmpire == null)
            {
                return;
            }

            // Star systems of allied empires show a circle in their empire's color.
            foreach (StarSystem starSystem in GalaxyView.Galaxy.StarSystems)
            {
                // The local empire's own systems are skipped. The remaining systems either get the
                // ally's color or, if only explored, UnexploredSystemColor.
                if (starSystem.Empire != selectedPlayerEmpire)
                {
                    // The owner counts as allied when its AllianceBits contain the local empire's
                    // bit.
                    if (starSystem.Empire != null &&
                        starSystem.Empire.AllianceBits.AnyOn(selectedPlayerEmpire.Bit))
                    {
                        StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[starSystem.Index]);
                        // Existing circles are not recolored here; only systems still lacking a
                        // circle get a new one.
                        if (starSystemCursorTarget.Circle == null)
                        {
                            CreateNewCircle(starSystem, starSystem.Empire.Color);
                        }
                    }
                    //Not alliance select the same color than explored star systems not owned.
                    else if (starSystem.ExplorationBits.AnyOn((int)selectedPlayerEmpire.AllianceBits.Bits))
                    {
                        // A non-allied but explored system gets the same color as an explored
                        // unowned system.
                        StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[starSystem.Index]);
                        if (starSystemCursorTarget.Circle == null)
                        {
                            CreateNewCircle(starSystem, UnexploredSystemColor);
                        }
                    }
                }
            }
        }
        // Losing an alliance: this can run in the same call as the block above when the old status
        // was also an alliance.
        if (oldStatus != null && oldStatus.Name == DiplomaticStatusDatatableElement.Alliance)
        {
            ISessionService sessionService = _Services.GetService<ISessionService>();
            Empire selectedPlayerEmpire = null;
            if (sessionService.LocalPlayer.Empire == empire)
            {
                selectedPlayerEmpire = empire;
            }
            else if (sessionService.LocalPlayer.Empire == otherEmpire)
            {
                selectedPlayerEmpire = otherEmpire;
            }
            if (selectedPlayerEmpire == null)
            {
                return;
            }

            //Destroy circles not explored by local player.
            foreach (StarSystem starSystem in GalaxyView.Galaxy.StarSystems)
            {
                // After the alliance ends, the local alliance bits no longer cover systems only
                // allies had explored, so those circles are removed.
                if (!starSystem.ExplorationBits.AnyOn((int)selectedPlayerEmpire.AllianceBits.Bits))
                {
                    StarSystemCursorTarget starSystemCursorTarget = GetStarSystemCursorTargetComponent(GalaxyView.StarSystemGameObjects[starSystem.Index]);
                    if (starSystemCursorTarget.Circle != null)
                    {
                        Destroy(starSystemCursorTarget.Circle);
                        // The whole star system GameObject is deactivated along with the circle's
                        // destruction, hiding the system itself.
                        GalaxyView.StarSystemGameObjects[starSystem.Index].SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Asserts that the star system object and its StarSystemCursorTarget exist before returning
    /// the component. Every circle lookup in this layer goes through it.
    /// </summary>
    private StarSystemCursorTarget GetStarSystemCursorTargetComponent(GameObject starSystemGameObject)
    {
        Diagnostics.Assert(starSystemGameObject != null);
        StarSystemCursorTarget starSystemCursorTarget = starSystemGameObject.GetComponent<StarSystemCursorTarget>();
        Diagnostics.Assert(starSystemCursorTarget != null);
        return starSystemCursorTarget;
    }
    #endregion
}
