/*
 * Holds XML-serialised channels and named actor providers. Load passes the shot to each channel,
 * and Update forwards the time to each channel in list order. The delegate factories resolve a
 * source once, by channel name, actor collider, dummy child or reflected Transform property, and
 * each delegate then reads the value live on every call. CompareTo sorts shots by LastUsedTimer,
 * then by Occurence.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;

[System.Serializable]
public class Shot : IComparable, IDatatableElement, IShot { 
	/// <summary>
	/// Both delegate types take a time, but every delegate built in this class ignores it and reads
	/// current state.
	/// </summary>
	public delegate Quaternion GetQuaternion(float t);
	public delegate Vector3 GetVector(float t);
	private List<ActorProvider> targetProviders = new List<ActorProvider>();
	
	[XmlArray, XmlArrayItem("Channel", typeof(Channel))]
	public List<Channel> Channels {
		get {	return this.channels; }
		set {	this.channels = value; }
	}
	private List<Channel> channels = new List<Channel>();
	
	public Shot() {
		this.PreferedStart = 0.0f;
		this.PreferedEnd = -1.0f;
		this.EventTime = 1.0f;
		this.MaxDuration = 1.0f;
		this.IsInfinite = false;	
	}

	[XmlIgnore]
	public StaticString Name {
		get;
		set;
	}
	
	[XmlAttribute]
	public float PreferedStart {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public float PreferedEnd {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public float MaxDuration {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public float EventTime {
		get;
		set;
	}
	
	
	[XmlAttribute]
	public bool IsInfinite {
		get;
		set;
	}
		


	[XmlArray("Actors"), XmlArrayItem("ActorProvider", typeof(ActorProvider))]
	public List<ActorProvider> ActorProviders {
		get { return this.targetProviders; }
		set { this.targetProviders = value; }
	}
	
	
	[XmlIgnore]
	public int Occurence {
		get;
		set;
	}
	
	
	[XmlIgnore]
	public long LastUsedTimer {
		get;
		set;		
	}
	

	/// <summary>
	/// Bridges the StaticString Name to an XML attribute through implicit string conversions.
	/// </summary>
	[XmlAttribute("Name")]
	public string XmlSerializableName {
		get { return this.Name; }
		set { this.Name = value; }
	}
	
	/// <summary>
	/// A lower LastUsedTimer sorts first, and Occurence breaks ties; anything that is not a Shot
	/// compares equal.
	/// </summary>
	public int CompareTo (object obj)
	{
		if ( obj is Shot ) {
			int ret = this.LastUsedTimer.CompareTo((obj as Shot).LastUsedTimer);
			if (ret == 0) {
				ret = this.Occurence.CompareTo((obj as Shot).Occurence);
			}
			return ret;
		}
		return 0;
	}
	
	public void Load() {
		foreach (Channel channel in this.channels) {
			channel.Load(this);
		}
	}
		
	
	public void Update(float time) {
		foreach (Channel channel in this.channels) {
			channel.Update(time);
		}
	}
	
	
	/// <summary>
	/// Channel names match case-insensitively; the first match wins, and null means no match.
	/// </summary>
	public Channel GetChannelByName(string name) {
		foreach (Channel channel in this.Channels) {
			if (channel.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
				return channel;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Order of checks: an empty sourceid reads the channel named propertyName. Otherwise the actor
	/// is searched for a dummy child, and only if none is found for its MeshCollider or else
	/// BoxCollider. A "position" request with a collider returns the bounds centre, and any other
	/// request reflects propertyName on the dummy or actor Transform. Anything unresolved is logged
	/// and yields Vector3.zero.
	/// </summary>
	public GetVector GetVectorDelegate (string sourceid, string propertyName, string dummy)
	{
		if (string.IsNullOrEmpty(sourceid)) {
			var positionChannel = this.GetChannelByName(propertyName);
			if (positionChannel != null) {
				return delegate (float t) {
					// The channel's Value must hold a Vector3, or this unboxing cast throws when
					// the delegate runs.
					return (Vector3) positionChannel.Value;
				};
			}
		} else {
			ActorProvider provider = GetTargetProviderByName(sourceid);
			if (provider != null && null != provider.ActorTransform) {
				var convert = provider.ActorTransform;
				Transform target = null;
				if (string.IsNullOrEmpty(dummy) == false) {
					target = this.FindDummy(convert, dummy);
				}

				Collider foundCollider = null;
				// A found dummy skips the collider lookup, so the dummy's own Transform property
				// is read instead.
				if (null == target) {
					foundCollider = provider.ActorTransform.GetComponentInChildren<MeshCollider>();
					if(foundCollider == null)
						foundCollider = provider.ActorTransform.GetComponentInChildren<BoxCollider>();
				}
				if (propertyName.Equals("position") && null != foundCollider) {
					return delegate (float t) {
						if (null == foundCollider) {
							return Vector3.zero;
						}
						return foundCollider.bounds.center;
					};
				}
				if (null != target) {
					convert = target;
				}
				if (null != convert) {
					System.Type providerType = convert.GetType();
					// Finds a public instance property such as position or up on the runtime type;
					// its value must be a Vector3.
					PropertyInfo positionInfo = providerType.GetProperty(propertyName);
					if (positionInfo != null) {
						return delegate (float t) {
							return (Vector3) positionInfo.GetValue(convert, null);
						};
					}
				} 
			}	
		}
		Diagnostics.LogError("[Shot] GetVectorDelegate : "+ this.Name + "channel or target not found with id "+ sourceid +" and propertyName "+ propertyName);
		return delegate (float t) {
			return Vector3.zero;
		};
	}
	
	
	/// <summary>
	/// Has the same fallbacks as the three-argument overload, but the actor's BoxCollider is tried
	/// first whatever the dummy or propertyName, and the Offset is added to the value read.
	/// </summary>
	public GetVector GetVectorDelegate (string sourceId, string propertyName, string dummy, Offset offset)
	{
		if (string.IsNullOrEmpty(sourceId)) {
			var positionChannel = this.GetChannelByName(propertyName);
			if (positionChannel != null) {
				return delegate (float t) {
					return (Vector3) positionChannel.Value;
				};
			}
		} else {
			ActorProvider provider = GetTargetProviderByName(sourceId);
			if (provider != null && null != provider.ActorTransform) {
				var convert = provider.ActorTransform;
				Transform target = null;
				if (string.IsNullOrEmpty(dummy) == false) {
					target = this.FindDummy(convert, dummy);
				}
				BoxCollider collider = provider.ActorTransform.GetComponentInChildren<BoxCollider>();
				if(collider == null) {
					Diagnostics.LogWarning("No box collider for the actor : "+ sourceId +" transform : "+ convert.name);
				}
				// Right-sided actors mirror X in the collider path, so an offset X of 1 moves 1
				// unit along the actor's left.
				float orientation = provider.IsRightSided ? -1 : 1;
				if (null != collider ) {
					return delegate (float t) {
						if (null == collider) 
						{
							return offset.Vector3;
						}	
						
						Vector3 add = offset.Vector3;
						// Global keeps the raw offset, and Local projects X, Y and Z onto the
						// actor's right, up and forward. Unit also scales each component by the
						// collider's local size: a size of (2,3,4) with an offset of (0,1,0) adds
						// 3 × up.
						switch(offset.CurrentSpace)
						{
							case Offset.Space.Local:
								// The axes come from the actor Transform, because convert is
								// replaced by the dummy only after this branch.
								add = convert.right * offset.X * orientation + convert.up * offset.Y + convert.forward * offset.Z;
								break;
							case Offset.Space.Unit:
								add = collider.size.x * convert.right * offset.X * orientation + collider.size.y * convert.up * offset.Y + collider.size.z * convert.forward * offset.Z;
								break;
						}
							
						return collider.bounds.center + add;
							
					};
				}
				if (null != target) {
					convert = target;
				}
				if (null != convert) {
					System.Type providerType = convert.GetType();
					PropertyInfo positionInfo = providerType.GetProperty(propertyName);
					if (positionInfo != null) {
						return delegate (float t) {
							Vector3 add = offset.Vector3;
							// In this reflection path Unit keeps the raw offset just like Global,
							// and Local uses the dummy's axes without the right-sided mirror.
							switch(offset.CurrentSpace)
							{
								case Offset.Space.Local:
									add = convert.right *offset.X + convert.up * offset.Y + convert.forward * offset.Z;
									break;
								case Offset.Space.Unit:
									break;									
							}
							return (Vector3) positionInfo.GetValue(convert, null) + add;
						};
					}
				}
			}
		}
		Diagnostics.LogError("[Shot] GetVectorDelegate: '"+ this.Name + "' channel or target not found with id '"+ sourceId +"' and propertyName '"+ propertyName +"'.");
		return delegate (float t) {
			return Vector3.zero;
		};
	}	
	
	/// <summary>
	/// Works like the vector lookup but without collider handling. The property is found on the
	/// actor Transform's type and read from the dummy when one matches; unresolved requests return
	/// identity and are not logged.
	/// </summary>
	public GetQuaternion GetQuaternionDelegate (string path, string propertyName, string dummy)
	{
		if (string.IsNullOrEmpty(path)) {
			var positionChannel = this.GetChannelByName(propertyName);
			if (positionChannel != null) {
				return delegate (float t) {
					return (Quaternion) positionChannel.Value;
				};
			}
		} else {
			ActorProvider provider = GetTargetProviderByName(path);
			if (provider != null && null != provider.ActorTransform) {
				Transform target = provider.ActorTransform;
				if (string.IsNullOrEmpty(dummy) == false) {
					var m = this.FindDummy(target, dummy);
					if (null != m) {
						target = m;
					}
				}
				System.Type providerType = provider.ActorTransform.GetType();
				PropertyInfo positionInfo = providerType.GetProperty(propertyName);
				if (positionInfo != null) {
					return delegate (float t) {
						// A null target, including a destroyed one under Unity's null check,
						// yields identity.
						return (null != target) ? (Quaternion) positionInfo.GetValue(target, null) : Quaternion.identity;
					};
				}
				
			} 
		}
		return delegate (float t) {
			return Quaternion.identity;
		};
	}
	
	/// <summary>
	/// Returns the attribute's text, or null when the node lacks that attribute.
	/// </summary>
	private string TryGetAttribute(XmlNode node, string attributeName) {
		var item = node.Attributes.GetNamedItem(attributeName) as XmlAttribute;
		if (item != null) {
			return item.Value;
		}
		return null;
	}
	
	/// <summary>
	/// Exact, case-sensitive name match; the first of any duplicates wins.
	/// </summary>
	private ActorProvider GetTargetProviderByName(string name) {
		foreach (ActorProvider provider in this.ActorProviders) {
			if (provider.Name == name) {
				return provider;
			}
		}
		return null;
	}
		
	
	/// <summary>
	/// Depth-first, pre-order search that includes parent itself and returns the first Transform
	/// named dummy, or null.
	/// </summary>
	private Transform FindDummy(Transform parent, string dummy) {
		if (parent.name == dummy) {
			return parent;
		}
		Transform t = null;
		foreach (Transform child in parent) {
			t = this.FindDummy(child, dummy);
			if (null != t) {
				break;
			}
		}
		return t;
	}
}
