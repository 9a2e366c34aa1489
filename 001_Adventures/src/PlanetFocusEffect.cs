/*
 * Builds a sphere of particles around a planet that can grow out from its centre or shrink back
 * into it. Awake lays out points on a sphere of Radius and spawns one particle for each, all
 * starting at the object's centre. Setting the static ApparitionAnimation or ExtinctionAnimation
 * flag makes the next Update restart the matching staggered animation and clear the flag. Each
 * Update then moves every particle between the centre and its sphere point and turns it to face
 * back along the camera's view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlanetFocusEffect : _Behaviour
{
    public static PlanetFocusEffect Instance { get; set; }
    public static bool ApparitionAnimation { get;  set; }
    public static bool ExtinctionAnimation { get; set; }

    public UnityEngine.Object Particule;

    public class ParticleData
    {
        public GameObject Particule;
        /// <summary>
        /// Time into the animation for this particle; Update clamps it to 0..AnimationDuration, so
        /// values below zero act as a start delay and values above it as a hold at the sphere
        /// point.
        /// </summary>
        public float Counter;

        public ParticleData(GameObject particule, float counter)
        {
            Particule = particule;
            Counter = counter;
        }
    }

    private Vector3[] vertices;
    public float Radius = 0.7f;
    public int Meridians = 20;
    public int Latitudes = 20;

    public float AnimationDuration = 0.5f;

    private List<ParticleData> particules = new List<ParticleData>();
    /// <summary>
    /// +1 while appearing and -1 while vanishing; Update adds direction times frame time to every
    /// counter.
    /// </summary>
    private float direction = 1f;

    public void PlayApparitionAnimation()
    {
        direction = 1f;
        // Spreads start delays evenly over one AnimationDuration: with the default 20x20 sphere
        // (382 particles) and 0.5 s, particle i waits i*0.5/382 s before leaving the centre.
        float count = AnimationDuration / particules.Count;
        for (int i = 0; i < particules.Count; i++)
        {
            particules[i].Counter = -count * i;
        }
        ApparitionAnimation = false;
    }


    public void PlayExtinctionAnimation()
    {
        direction = -1f;
        float count = AnimationDuration / particules.Count;
        for (int i = particules.Count - 1; i >= 0; i--)
        {
            // Counters start at or above the full duration and count down, so particle 0 reaches
            // the centre first and the last one arrives about one AnimationDuration later.
            particules[i].Counter = AnimationDuration + i * count;
        }
        ExtinctionAnimation = false;
    }

    
	protected override void Awake ()
	{
		// Creates the sphere vertices
		vertices = new Vector3[ Meridians * (Latitudes - 1) + 2];

		// Computes the deltas of angle between 2 latitudes, 2 meridians
		float deltaAngleLatitude = Mathf.PI / Latitudes;
		float deltaAngleMeridian = 2 * Mathf.PI / Meridians;

		// North Pole
		vertices[0] = new Vector3( 0f, Radius, 0f);
		// South Pole
		vertices[vertices.Length-1] = new Vector3( 0f, -Radius, 0f);

		// Lists all the other vertices
		int i = 1; // current vertex
		
		for ( int lat = 1; lat < Latitudes; lat ++)
		{
			float latitude_sin_r = Radius * Mathf.Sin( lat * deltaAngleLatitude);
			// Ring lat sits lat*PI/Latitudes from the north pole; with 20 latitudes, lat 10 is at
			// 90 degrees, giving y = 0 and a ring of full Radius.
			float y = Radius * Mathf.Cos( lat * deltaAngleLatitude);
			
			for ( int meridian = 0; meridian < Meridians; meridian ++)
			{
				float meridian_sin_lat_r = latitude_sin_r * Mathf.Sin( meridian * deltaAngleMeridian);
				float meridian_cos_lat_r = latitude_sin_r * Mathf.Cos( meridian * deltaAngleMeridian);
				vertices[i] = new Vector3( meridian_sin_lat_r, y, meridian_cos_lat_r);
                i++;
			}
		}

        for (int index = 0; index < vertices.Length; index++)
        {
            // One particle per vertex in the same order, so particules[k] always moves toward
            // vertices[k].
            GameObject particuleObject = Instantiate(Particule) as GameObject;
            particuleObject.transform.parent = gameObject.transform;
            particuleObject.transform.localPosition = Vector3.zero;
            particules.Add( new ParticleData(particuleObject, 0f));
        }

        // Assign a random axis to the planet
        AxisRotation axis = GetComponent<AxisRotation>();
        Diagnostics.Assert( null != axis);
        axis.InitializeRandomAxis();
        Instance = this;
	}

	protected virtual void Update ()
	{
        // The first particle's renderer stands for the whole effect; while it is disabled nothing
        // is animated or repositioned.
        if (!particules[0].Particule.renderer.enabled)
            return;

        if (ApparitionAnimation)
            PlayApparitionAnimation();
        // Extinction only starts once no planet is focused; until then the flag stays set and is
        // checked again each frame.
        if (null == PlanetController.FocusedPlanet && ExtinctionAnimation)
            PlayExtinctionAnimation();

        Matrix4x4 worldMatrix = Matrix4x4.identity;
		// Unit scale keeps Radius in world units whatever the planet's own scale is.
		worldMatrix.SetTRS( gameObject.transform.position, gameObject.transform.rotation, Vector3.one);
		// Get Map camera
		ICameraService cameraService = _Services.GetService<ICameraService>();

        
		for ( int iParticle = 0; iParticle < particules.Count; iParticle ++)
		{
            particules[iParticle].Counter += direction * Time.deltaTime;
            float progress = Mathf.Clamp(particules[iParticle].Counter, 0, AnimationDuration);
            Vector3 destination = worldMatrix.MultiplyPoint3x4( vertices[iParticle]);
			// progress/AnimationDuration runs from 0 to 1, so each particle sits on the centre at
			// 0 and on its sphere point at 1.
			particules[iParticle].Particule.transform.position = Vector3.Lerp(gameObject.transform.position, destination, progress / AnimationDuration);
			particules[iParticle].Particule.transform.forward = -cameraService.Camera.transform.forward;
		}
	}

    protected virtual void OnDisable()
    {
        if (null != Instance)
            Instance = null;
    }
}
