/*
 * Drives the galaxy-map camera. The owner calls LoadGame, SetZoomInfos and OnBindCamera, then
 * OnUpdateCamera once per frame, and OnUnbindCamera and UnloadGame when leaving. The view is
 * tracked as a point on the galaxy plane, and the camera is placed behind and above that point at
 * a distance and tilt that come from the current zoom. Mouse drag, arrow and WASD keys, and
 * inertia after release pan the point. The scroll wheel and the galaxy-screen slider step through
 * a table of zoom distances built from the zoom infos, while FocusOnPosition runs an eased glide
 * that replaces input while it is active.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class GalaxyViewController : _Behaviour, ICameraController
{
		#region Cells
		private Vector3 initialRotation = new Vector3(90.0f, 0.0f, 0.0f);
		/// <summary>
		/// Supplied by SetZoomInfos; it must be set and hold usable entries before an OnBindCamera
		/// that finds the step table empty, since UpdateControllerZoomSteps iterates it.
		/// </summary>
		private List<GalaxyView.ZoomInfo> zoomInfos = null;
		/// <summary>
		/// Pan velocity in world units per second, set from the last drag delta and decayed after
		/// release to give inertia.
		/// </summary>
		private Vector3 currentVelocity = new Vector3(0.0f, 0.0f, 0.0f);
		private Camera camera = null;
		private bool isMouseButtonDown = false;
		/// <summary>
		/// Galaxy-plane point grabbed at mouse press; dragging moves the view so this point stays
		/// under the cursor.
		/// </summary>
		private Vector3 clickedMousePosition = new Vector3(0.0f, 0.0f, 0.0f);
		/// <summary>
		/// Input, inertia and focus glides move wantedPosition; each OnUpdateCamera copies it into
		/// currentPosition, the point the camera looks at.
		/// </summary>
		private Vector3 wantedPosition = new Vector3(0.0f, 0.0f, 0.0f);
		private Vector3 currentPosition = new Vector3(0.0f, 0.0f, 0.0f);
		/// <summary>
		/// Min is the smallest (closest) step distance and Max the largest, filled by
		/// UpdateControllerZoomSteps; ComputeCameraPosition divides by its Length.
		/// </summary>
		private Range zoomDistanceRange = new Range();
		/// <summary>
		/// True while a zoom is under way; cleared once the damped distance is within 0.1 of the
		/// target.
		/// </summary>
		private bool isScrolling = false;
		private float wantedZoomDistance = 0.0f;
		private float currentZoomDistance = 0.0f;
		/// <summary>
		/// zoomSpeed is the SmoothDamp smooth time, and currentZoomSpeed is the velocity SmoothDamp
		/// carries between frames by ref.
		/// </summary>
		private float zoomSpeed = 0.2f;
		private float currentZoomSpeed = 0.1f;
		/// <summary>
		/// Key is the index of the source zoom info and value is the camera distance. Keys can have
		/// gaps when steps are skipped, so the zoom indices address Keys and Values by position,
		/// not by key.
		/// </summary>
		private SortedList<int, float> zoomValues = new SortedList<int, float>();
		/// <summary>
		/// Galaxy-plane point that was under zoomMousePosition when a zoom-in was anchored; it is
		/// re-projected during the zoom so it stays under the cursor.
		/// </summary>
		private Vector3 zoomPlanePosition = new Vector3(0.0f, 0.0f, 0.0f);
		private Vector3 zoomMousePosition = new Vector3(0.0f, 0.0f, 0.0f);
		/// <summary>
		/// Positions within ZoomSteps; a higher index is a smaller distance, so it is closer to the
		/// galaxy.
		/// </summary>
		private int wantedZoomIndex = 0;
		private int currentZoomIndex = 0;
		private float depth = 0.15f;
		private bool focusOnZoomPosition = false;
		/// <summary>
		/// A focus glide in progress, advanced once per OnUpdateCamera through Run and dropped once
		/// Finished.
		/// </summary>
		private Coroutine focusOnPositionCoroutine = null;
		private Vector3 positionToFocus = new Vector3(0.0f, 0.0f, 0.0f);
		/// <summary>
		/// Horizontal plane through the look-at point, rebuilt by ChangeGalaxyPlane; every
		/// screen-to-galaxy projection raycasts against it.
		/// </summary>
		private Plane galaxyPlane;
		#endregion
		
		#region Exposed attributes
		public float nearPlane;
		public float farPlane;
		public float fieldOfView;
		public Vector3 MousePlanePosition = new Vector3(0.0f, 0.0f, 0.0f);
		public AnimationCurve ZoomDistanceCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		/// <summary>
		/// Maps Depth to the blend between AngleAtMinZoom and AngleAtMaxZoom in
		/// ComputeCameraPosition.
		/// </summary>
		public AnimationCurve ZoomAngleCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		/// <summary>
		/// Panning is clamped to plus or minus GalaxyWidthParsec times these scales on x and z; for
		/// example 40 and 1.0 give a box from -40 to 40.
		/// </summary>
		public float MovingZoneWidthGalaxyWidthScale = 1.0f;
		public float MovingZoneHeightGalaxyWidthScale = 1.0f;
		public float GalaxyWidthParsec = 40.0f;
		/// <summary>
		/// World units per second for each held key; LoadGame overrides it from the game registry.
		/// </summary>
		public float KeyboardHorizontalPanningSpeed = 0.1f;
		public float KeyboardVerticalPanningSpeed = 0.1f;
		public float AngleAtMinZoom = 5.0f;
		public float AngleAtMaxZoom = 40.0f;
		private float focusSmoothTime = 0.2f;
		
		#endregion
		
		#region Exposed accessors
		public Camera Camera {
			get {
				return this.camera;
			}
			private set {
			}
		}
		
		public float Depth {
			get {
				return this.depth;
			}
			private set {
				this.depth = value;
			}
		}
		
		public float FarClipPlane {
			get {
				return this.farPlane;
			}
		}
		
		public float FieldOfView {
			get {
				return this.fieldOfView;
			}
		}
		
		public float NearClipPlane {
			get {
				return this.nearPlane;
			}
		}
		
		/// <summary>
		/// Null while no camera is bound.
		/// </summary>
		public Transform Transform {
			get {
				return (null != this.camera) ? this.camera.transform : null;
			}
		}
		
		public int WantedZoomKey {
			get {
				if (this.currentZoomIndex >= this.ZoomSteps.Count)
				{
					return -1;
				}
				return this.ZoomSteps.Keys[this.wantedZoomIndex];
			}
		}
		
		public int CurrentZoomKey {
			get {
				if (this.currentZoomIndex >= this.ZoomSteps.Count)
				{
					return -1;
				}
				return this.ZoomSteps.Keys[this.currentZoomIndex];
			}
			// The value is stored as a position in ZoomSteps, and values outside 0 to Count-1 are
			// ignored.
			set {
				if (value < 0 || value >= this.ZoomSteps.Count)
				{
					return;
				}
				
				this.currentZoomIndex = value;
			}
		}
		
		public Vector3 WantedPosition {
			get {
				return this.currentPosition;
			}
			set {
				this.currentPosition = value;
			}
		}
		
		public SortedList<int, float> ZoomSteps {
			get {
				return this.zoomValues;
			}
		}
		
		public float ZoomDistance {
			get {
				return this.currentZoomDistance;
			}
		}
		
		#endregion
		
		#region Methods
		public void LoadGame()
		{
			ISessionService session = _Services.GetService<ISessionService>();
			Diagnostics.Assert(null != session);
			
			// Starts at the home system, but falls back to the first owned system if the local
			// empire no longer owns it; if the empire owns no system, the home system is kept.
			StarSystem focusOnSystem = session.LocalPlayer.Empire.HomeSystem;
			if (focusOnSystem.Empire != session.LocalPlayer.Empire)
			{
				if (session.LocalPlayer.Empire.DepartmentOfTheInterior.StarSystems.Count > 0)
				{
					focusOnSystem = session.LocalPlayer.Empire.DepartmentOfTheInterior.StarSystems[0];
				}
			}
			Vector3 initialPosition = focusOnSystem.Position;
			
			this.currentVelocity = Vector3.zero;
			// Resetting both positions and the velocity stops any inertia carried over from an
			// earlier session.
			this.wantedPosition = this.currentPosition = initialPosition;
			this.clickedMousePosition = this.wantedPosition;
			
			// Emptying the table makes the next OnBindCamera rebuild it from the current zoom
			// infos and camera.
			this.zoomValues.Clear();
			
			// The current index starts at 0, the farthest step, and UpdateControllerZoomSteps sets
			// the wanted index to the closest, so the camera damps inward over the first frames.
			this.isScrolling = true;
			
			this.currentZoomIndex = 0;
			
			IGameService gameService = _Services.GetService<IGameService>();
			// Registry values override the inspector speeds, and the current values serve as
			// fallbacks.
			KeyboardHorizontalPanningSpeed = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/CameraController/KeyboardHorizontalPanningSpeed", KeyboardHorizontalPanningSpeed);
			KeyboardVerticalPanningSpeed = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/CameraController/KeyboardVerticalPanningSpeed", KeyboardVerticalPanningSpeed);
		}
		
		public void UnloadGame()
		{
			this.zoomValues.Clear();
		}
		
		public void OnBindCamera(Camera mainCamera)
		{
			this.camera = mainCamera;
			
			// transform the camera in a "well known" position
			this.camera.transform.eulerAngles = this.initialRotation;
			this.wantedPosition = this.currentPosition;
			
			if (null == this.ZoomDistanceCurve)
			{
				this.ZoomDistanceCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
			}
			if (null == this.ZoomAngleCurve)
			{
				this.ZoomAngleCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
			}
			// Building the table reads this.camera's field of view and aspect, so it has to follow
			// the assignment above.
			if (0 == this.ZoomSteps.Count)
			{
				this.UpdateControllerZoomSteps();
			}
			
			// ZoomSteps must hold at least one step here, or these lookups throw.
			this.wantedZoomDistance = this.ZoomSteps.Values[this.wantedZoomIndex];
			this.currentZoomDistance = this.ZoomSteps[this.CurrentZoomKey];
			
			// end click behaviour
			if (this.isMouseButtonDown)
			{
				// If a drag was in progress when the camera was rebound, the press is ended here
				// so that GalaxyScreen, which was disabled on press, is enabled again.
				this.isMouseButtonDown = false;
				this.OnLeftMouseUp();
				GalaxyScreen.Instance.Enable();
			}
		}
		
		public void RefreshZoomParameters(int galaxySliderValue)
		{
			// The slider value is used directly as a position in ZoomSteps and must be between 0
			// and Count-1.
			this.wantedZoomIndex = galaxySliderValue;
			this.wantedZoomDistance = this.ZoomSteps.Values[this.wantedZoomIndex];
		}
		
		public void SetZoomInfos(List<GalaxyView.ZoomInfo> zoomInfos)
		{
			this.zoomInfos = zoomInfos;
		}
		
		public void OnUpdateCamera()
		{
			// While a focus glide runs it owns wantedPosition, so mouse, keyboard, wheel, inertia
			// and the pan clamp are skipped, but zoom damping and camera placement below still
			// run. Input resumes on the same frame the glide finishes.
			bool isFocusing = false;
			if (null != this.focusOnPositionCoroutine)
			{
				this.focusOnPositionCoroutine.Run();
				isFocusing = true;
				if (this.focusOnPositionCoroutine.Finished)
				{
					isFocusing = false;
					this.focusOnPositionCoroutine = null;
				}
			}
			if (!isFocusing)
			{
				this.UpdatePosition();
				this.UpdateZoom();
				
				// apply physic impulsion
				if (!isMouseButtonDown && currentVelocity.sqrMagnitude > 0.1f)
				{
					// Velocity loses 10% per frame and stops below a speed of about 0.32 (squared
					// magnitude 0.1); for example 10 units/s drops to about 3.5 after ten frames.
					wantedPosition += currentVelocity * Time.deltaTime;
					currentVelocity *= 0.9f;
				}
				
				// constrain moving inside given width and length
				this.wantedPosition.x = Mathf.Clamp(this.wantedPosition.x, -this.GalaxyWidthParsec * this.MovingZoneWidthGalaxyWidthScale, this.GalaxyWidthParsec * this.MovingZoneWidthGalaxyWidthScale);
				this.wantedPosition.z = Mathf.Clamp(this.wantedPosition.z, -this.GalaxyWidthParsec * this.MovingZoneHeightGalaxyWidthScale, this.GalaxyWidthParsec * this.MovingZoneHeightGalaxyWidthScale);
			}
			
			// A zoom counts as finished once it is within 0.1 units of the target distance.
			if (Mathf.Abs(this.currentZoomDistance - this.wantedZoomDistance) > 0.1f)
			{				
				// dampen from current zoom distance to wanted zoom distance
				this.currentZoomDistance = Mathf.SmoothDamp(
					this.currentZoomDistance,
					this.wantedZoomDistance,
					ref currentZoomSpeed,
					zoomSpeed);
				
				// only when at the end of a zoom event
				// keep the mouse position as zoomed position
				if (this.focusOnZoomPosition)
				{					
					// The camera is placed at this frame's intermediate distance first, so the
					// reprojection below sees the new view. Shifting wantedPosition by the drift
					// then brings the anchored galaxy point back under the cursor.
					this.currentPosition = this.wantedPosition;
					this.camera.transform.position = ComputeCameraPosition();
					this.camera.transform.LookAt(currentPosition);
					
					// get the Z estimate of mouse position
					Vector3 currentPlanePosition = this.GetPlanePosition(zoomMousePosition);
					// For example, anchored at (10,0,5) and now projecting to (9,0,5.5), the view
					// shifts by (1,0,-0.5).
					Vector3 idealShiftPosition = zoomPlanePosition - currentPlanePosition;
					this.wantedPosition.x += idealShiftPosition.x;
					// Pins the look-at point to height 0.
					this.wantedPosition.y = 0.0f;
					this.wantedPosition.z += idealShiftPosition.z;
				}
			}
			else
			{
				// end zoom event
				this.isScrolling = false;
				this.focusOnZoomPosition = false;
			}
			
			// finally update position & camera
			this.currentPosition = this.wantedPosition;
			this.camera.transform.position = ComputeCameraPosition();
			this.camera.transform.LookAt(currentPosition);
		}
		
		public void OnUnbindCamera()
		{
			// Keeps the targets as the current state, so a later OnBindCamera resumes at the
			// destination rather than mid-animation.
			this.camera = null;
			this.currentPosition = this.wantedPosition;
			this.currentZoomIndex = this.wantedZoomIndex;
		}
		
		public float ComputeZoomDistance(float ratio)
		{
			// Distance at which ratio is the horizontal half-width of the view. For example, a 60°
			// field of view, aspect 2 and ratio 40 give 40 / 0.577 / 2 ≈ 34.6. A camera must be
			// bound.
			return (ratio
				/ Mathf.Tan(0.5f * this.camera.fieldOfView * Mathf.Deg2Rad)
				/ this.camera.aspect);
		}
		
		public void Shake(Vector3 position, float power)
		{
		}
		
		public void FocusOnPosition(Vector3 position)
		{
			// The target is clamped to the same pan box as manual movement, though its y is not
			// touched; a new call replaces any glide already running.
			this.positionToFocus = position;
			this.positionToFocus.x = Mathf.Clamp(this.positionToFocus.x, -this.GalaxyWidthParsec * this.MovingZoneWidthGalaxyWidthScale, this.GalaxyWidthParsec * this.MovingZoneWidthGalaxyWidthScale);
			this.positionToFocus.z = Mathf.Clamp(this.positionToFocus.z, -this.GalaxyWidthParsec * this.MovingZoneHeightGalaxyWidthScale, this.GalaxyWidthParsec * this.MovingZoneHeightGalaxyWidthScale);
			
			this.focusOnPositionCoroutine = Coroutine.StartCoroutine(this.FocusOnPositionCoroutine());
		}
		
		private Vector3 ComputeCameraPosition()
		{
			Diagnostics.Assert(0.0f != zoomDistanceRange.Length);
			// Places the current distance within the zoom range; for example Min 10, Length 90 and
			// distance 55 give 0.5.
			this.Depth = (currentZoomDistance - zoomDistanceRange.Min) / zoomDistanceRange.Length;
			// With the linear curve and the defaults 5 and 40, Depth 0 gives 5° and Depth 1 gives
			// 40°, which the next line turns into elevations of 85° and 50°.
			float angle = this.AngleAtMinZoom + (this.ZoomAngleCurve.Evaluate(this.Depth) * (this.AngleAtMaxZoom - this.AngleAtMinZoom));
			angle = (90.0f - angle) * Mathf.Deg2Rad;
			
			Vector3 result = currentPosition;
			// At 85° the camera is almost overhead (z -0.09d, y +1.0d for distance d); at 50° it
			// sits at z -0.64d, y +0.77d.
			result.z -= currentZoomDistance * Mathf.Cos(angle);
			result.y += currentZoomDistance * Mathf.Sin(angle);
			
			return result;
		}
		
		private void UpdatePosition()
		{
			// Projected every frame, even without a press, so drag, zoom anchoring and the public
			// MousePlanePosition all see the cursor's current galaxy point.
			this.MousePlanePosition = this.GetPlanePosition(Input.mousePosition);
			
			if (Input.GetMouseButtonDown(0))
			{
				if (!this.isMouseButtonDown)
				{
					// A press over UI does not start a drag; GalaxyScreen stays disabled from
					// press until release.
					if (!AGEmanager.Instance.IsMouseCovered())
					{
						GalaxyScreen.Instance.Disable();
						this.isMouseButtonDown = true;
						this.OnLeftMouseDown();
					}
				}
			}
			else if (Input.GetMouseButtonUp(0))
			{
				if (this.isMouseButtonDown)
				{
					this.isMouseButtonDown = false;
					this.OnLeftMouseUp();
					GalaxyScreen.Instance.Enable();
				}
			}
			
			if (this.isMouseButtonDown)
			{
				this.OnLeftMouseDrag();
			}
			else
			{
				// Keyboard panning works only when no control has focus and no modal panel is
				// open, and never during a drag.
				if (AGEcontrol.FocusedControl == null && _ModalPanel.CurrentModalPanel == null)
				{
					// Opposite keys cancel and duplicate bindings add; for example Left plus A
					// gives -2, which doubles the speed.
					float horizontalShift = (Input.GetKey(KeyCode.LeftArrow) ? -1.0f : 0.0f) + (Input.GetKey(KeyCode.RightArrow) ? +1.0f : 0.0f) + (Input.GetKey(KeyCode.A) ? -1.0f : 0.0f) + (Input.GetKey(KeyCode.D) ? +1.0f : 0.0f);
					float verticalShift = (Input.GetKey(KeyCode.DownArrow) ? -1.0f : 0.0f) + (Input.GetKey(KeyCode.UpArrow) ? +1.0f : 0.0f) + (Input.GetKey(KeyCode.S) ? -1.0f : 0.0f) + (Input.GetKey(KeyCode.W) ? +1.0f : 0.0f);
					
					if (horizontalShift != 0.0f)
					{
						this.wantedPosition.x += horizontalShift * this.KeyboardHorizontalPanningSpeed * Time.deltaTime;
					}
					if (verticalShift != 0.0f)
					{
						this.wantedPosition.z += verticalShift * this.KeyboardVerticalPanningSpeed * Time.deltaTime;
					}
				}
			}
		}
		
		private void UpdateZoom()
		{
			// update mouse ray position when scrolling until the end of a zoom event
			if (!AGEmanager.Instance.IsMouseCovered())
			{
				// handle the wheel separately
				float scroll = Input.GetAxis("Mouse ScrollWheel");
				// The wheel is read only when the cursor is not over UI.
				if (0 != scroll)
				{
					this.Scroll(scroll);
				}
			
				// sync current zoom index with the wanted one
				this.currentZoomIndex = this.wantedZoomIndex;
				// update UI
				this.RefreshGalaxyScreenSlider();
			}
			// During a zoom-in, moving the cursor re-anchors the zoom to the new cursor point and
			// cancels inertia; the check current > wanted limits this to zooming in.
			if (isScrolling
				&& Input.mousePosition != this.zoomMousePosition
				&& this.currentZoomDistance > this.wantedZoomDistance)
			{
				this.zoomMousePosition = Input.mousePosition;
				this.currentVelocity = Vector3.zero;
				this.wantedPosition = this.currentPosition;
				
				this.ChangeGalaxyPlane();
				this.zoomPlanePosition = this.MousePlanePosition;
			}
		}
		
		private void RefreshGalaxyScreenSlider()
		{
			if (null != GalaxyScreen.Instance)
			{
				// this will trigger events
				GalaxyScreen.Instance.GalaxyScaleSlider.Value = this.currentZoomIndex;
				GalaxyScreen.Instance.GalaxyScaleSlider.ClampedValue = this.currentZoomIndex;
			}
		}
		
		private void OnLeftMouseDown()
		{
			// Cancels inertia and rebuilds the plane at the current look-at height before
			// recording the grabbed point, so drag deltas are measured against the plane as it is
			// at press time.
			this.currentVelocity = Vector3.zero;
			this.wantedPosition = this.currentPosition;
			
			this.ChangeGalaxyPlane();
			this.clickedMousePosition = this.MousePlanePosition;
		}
		
		private void ChangeGalaxyPlane()
		{
			// Normal up through the look-at point; MousePlanePosition is recomputed against the
			// new plane.
			this.galaxyPlane = new Plane(Vector3.up, currentPosition);
			this.MousePlanePosition = this.GetPlanePosition(Input.mousePosition);
		}
		
		private void OnLeftMouseDrag()
		{
			// diff is how far the grabbed point has slipped from under the cursor. Moving the view
			// by diff puts it back under the cursor on the next frame, so diff falls to zero when
			// the cursor stops.
			Vector3 diff = this.clickedMousePosition - this.MousePlanePosition;
			diff.y = 0.0f;
			// For example, 0.5 units in a 0.02 s frame gives 25 units/s, which becomes the inertia
			// after release.
			this.currentVelocity = diff / Time.deltaTime;
			this.wantedPosition += diff;
			
			// only when not scrolling, recompute clicked plane position
			if (this.isScrolling)
			{
				// While a zoom is running, dragging moves the zoom anchor to the grabbed point
				// under the cursor.
				this.zoomMousePosition = Input.mousePosition;
				this.ChangeGalaxyPlane();
				this.zoomPlanePosition = this.clickedMousePosition;
			}
		}
		
		private void OnLeftMouseUp()
		{
		}
		
		private void Scroll(float scrollWheel)
		{
			// Only a positive tick anchors a zoom, and only when no zoom is running and the cursor
			// has moved since the last anchor.
			if (Input.mousePosition != zoomMousePosition && !isScrolling)
			{
				if (scrollWheel > 0.0f)
				{
					// only when zooming, compute the new mouse plane position
					this.focusOnZoomPosition = true;
					this.isScrolling = true;
					this.zoomMousePosition = Input.mousePosition;
					this.currentVelocity = Vector3.zero;
					this.wantedPosition = this.currentPosition;
					
					this.ChangeGalaxyPlane();
					this.zoomPlanePosition = this.MousePlanePosition;
				}
			}
			
			// Each call moves one step whatever the wheel magnitude, clamped to 0 to Count-1;
			// positive moves to higher indices, which are closer.
			if (scrollWheel > 0.0f && this.wantedZoomIndex < this.ZoomSteps.Count - 1)
			{
				++this.wantedZoomIndex;
			}
			else if (scrollWheel < 0.0f && this.wantedZoomIndex > 0)
			{
				--this.wantedZoomIndex;
			}
			if (0 <= this.wantedZoomIndex && this.wantedZoomIndex < this.ZoomSteps.Values.Count)
			{
				this.wantedZoomDistance = this.ZoomSteps.Values[this.wantedZoomIndex];
			}
		}
		
		// return the intersection position between a ray (from current camera and screen position) and a plane (the galaxy plane, updated after camera rotation)
		private Vector3 GetPlanePosition(Vector3 screenPosition)
		{
			Ray cameraRay = this.camera.ScreenPointToRay(screenPosition);
			float intersectionPointDistance = 0.0f;
			if (this.galaxyPlane.Raycast(cameraRay, out intersectionPointDistance))
			{
				return cameraRay.GetPoint(intersectionPointDistance);
			}
			
			// Returns Vector3.zero when the ray misses the plane, for example when it runs
			// parallel to it or points away.
			return Vector3.zero;
		}
		
		private void UpdateControllerZoomSteps()
		{
			float lastZoom = float.MinValue;

			List<float> zs = new List<float>();

			this.ZoomSteps.Clear();
			// Walks the zoom infos from last to first and keeps a step only if it is strictly
			// farther than the last kept one, so Values[0] is the farthest and the last value the
			// closest. For example, parsec infos [40, 5, 10] keep keys 2 and 0 and skip key 1.
			for (int i = this.zoomInfos.Count - 1; 0 <= i; --i)
			{
				GalaxyView.ZoomInfo zoomInfo = this.zoomInfos[i];
				// Values not in parsecs are fractions of the galaxy width; for example 0.5 with 40
				// parsecs gives 20.
				float ratio = (zoomInfo.Parsecs ? zoomInfo.Value : (zoomInfo.Value * this.GalaxyWidthParsec));
				float computedZoom = this.ComputeZoomDistance(ratio);
	
				if (lastZoom < computedZoom)
				{
					lastZoom = computedZoom;
					zs.Add (computedZoom);
					
					// insert first, because we iterate in reverse order
					this.ZoomSteps.Add(i, computedZoom);
				}
				else
				{
					Diagnostics.LogWarning("[GalaxyViewController] UpdateControllerZoomSteps: skipping step #" + i + ".");
				}
			}
			
			// Needs at least one kept step; with none, these lookups throw.
			this.zoomDistanceRange.Min = this.ZoomSteps.Values[this.ZoomSteps.Count - 1];
			this.zoomDistanceRange.Max = this.ZoomSteps.Values[0];
			
			// The wanted zoom starts at the closest step.
			this.wantedZoomIndex = this.ZoomSteps.Count - 1;
			this.currentZoomDistance = this.ZoomSteps[this.CurrentZoomKey];
			this.wantedZoomDistance = this.ZoomSteps[this.WantedZoomKey];
		}
		
		private IEnumerator FocusOnPositionCoroutine()
		{
			// The direction is fixed once from the start position and includes any difference in
			// y.
			Vector3 moveDirection = this.positionToFocus - this.currentPosition;
			float remainingDistance = moveDirection.magnitude;
			// When the start is already within 0.01 of the target the loop never runs, so this
			// direction is never used.
			moveDirection /= remainingDistance;
			
			float velocity = 0.0f;
			while (remainingDistance > 0.01f)
			{
				// SmoothDamp from 0 toward the remaining distance gives a step that shrinks as the
				// distance does, easing out; the clamp stops it from overshooting.
				float distanceToReach = Mathf.SmoothDamp(0.0f, remainingDistance, ref velocity, this.focusSmoothTime);
				if (distanceToReach > remainingDistance)
				{
					distanceToReach = remainingDistance;
				}
				this.wantedPosition += moveDirection * distanceToReach;
				remainingDistance -= distanceToReach;
				
				// One step for each Run call from OnUpdateCamera.
				yield return null;
			}
		}
		#endregion
}
