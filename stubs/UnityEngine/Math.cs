// Part of the Unity engine stand-in: value types and math (these compute for real).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Infinity = float.PositiveInfinity;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;
		public const float Epsilon = float.Epsilon;

		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Tan(float f) { return (float)Math.Tan(f); }
		public static float Asin(float f) { return (float)Math.Asin(f); }
		public static float Acos(float f) { return (float)Math.Acos(f); }
		public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Abs(float f) { return Math.Abs(f); }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static float Floor(float f) { return (float)Math.Floor(f); }
		public static float Round(float f) { return (float)Math.Round(f); }
		public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
		public static int RoundToInt(float f) { return (int)Math.Round(f); }
		public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
		public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
		public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
		public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
		public static float Repeat(float t, float length) { return t - Floor(t / length) * length; }
		public static float PingPong(float t, float length) { t = Repeat(t, length * 2f); return length - Abs(t - length); }
		public static bool Approximately(float a, float b) { return Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), 1.1E-44f); }
		public static float MoveTowards(float current, float target, float maxDelta) { return Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta; }
		public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }

		public static float SmoothStep(float from, float to, float t)
		{
			t = Clamp01(t);
			t = -2f * t * t * t + 3f * t * t;
			return to * t + from * (1f - t);
		}

		public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
		{
			return SmoothDamp(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
		}

		// Critically damped spring towards target.
		public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
		{
			smoothTime = Max(0.0001f, smoothTime);
			float omega = 2f / smoothTime;
			float x = omega * deltaTime;
			float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
			float change = current - target;
			float originalTo = target;
			float maxChange = maxSpeed * smoothTime;
			change = Clamp(change, -maxChange, maxChange);
			target = current - change;
			float temp = (currentVelocity + omega * change) * deltaTime;
			currentVelocity = (currentVelocity - omega * temp) * exp;
			float output = target + (change + temp) * exp;
			if (originalTo - current > 0f == output > originalTo)
			{
				output = originalTo;
				currentVelocity = (output - originalTo) / deltaTime;
			}
			return output;
		}
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero { get { return new Vector2(0f, 0f); } }

		public float magnitude { get { return Mathf.Sqrt(this.x * this.x + this.y * this.y); } }
		public float sqrMagnitude { get { return this.x * this.x + this.y * this.y; } }
		public Vector2 normalized { get { float m = this.magnitude; return m > 1E-05f ? this / m : zero; } }

		public void Normalize() { this = this.normalized; }

		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
		public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
		public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
		public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }

		public override bool Equals(object other) { return other is Vector2 v && this.x.Equals(v.x) && this.y.Equals(v.y); }
		public override int GetHashCode() { return this.x.GetHashCode() ^ (this.y.GetHashCode() << 2); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", this.x, this.y); }
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
		public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
		public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
		public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
		public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
		public static Vector3 left { get { return new Vector3(-1f, 0f, 0f); } }
		public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
		public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }

		public float this[int index]
		{
			get { return index == 0 ? this.x : (index == 1 ? this.y : this.z); }
			set { if (index == 0) this.x = value; else if (index == 1) this.y = value; else this.z = value; }
		}

		public float magnitude { get { return Mathf.Sqrt(this.x * this.x + this.y * this.y + this.z * this.z); } }
		public float sqrMagnitude { get { return this.x * this.x + this.y * this.y + this.z * this.z; } }
		public Vector3 normalized { get { return Normalize(this); } }

		public void Normalize() { this = Normalize(this); }

		public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1E-05f ? v / m : zero; }
		public static float Magnitude(Vector3 v) { return v.magnitude; }
		public static float SqrMagnitude(Vector3 v) { return v.sqrMagnitude; }
		public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
		public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
		public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z)); }
		public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z)); }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
		public static Vector3 Project(Vector3 vector, Vector3 onNormal) { float d = Dot(onNormal, onNormal); return d < Mathf.Epsilon ? zero : onNormal * Dot(vector, onNormal) / d; }
		public static float Angle(Vector3 from, Vector3 to) { return Mathf.Acos(Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f)) * Mathf.Rad2Deg; }

		public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
		{
			normal = Normalize(normal);
			tangent = Normalize(tangent - Project(tangent, normal));
		}

		public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
		{
			t = Mathf.Clamp01(t);
			float ma = a.magnitude;
			float mb = b.magnitude;
			Vector3 na = Normalize(a);
			Vector3 nb = Normalize(b);
			float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f);
			float theta = Mathf.Acos(dot) * t;
			Vector3 rel = Normalize(nb - na * dot);
			if (rel == zero)
			{
				return Lerp(a, b, t);
			}
			return (na * Mathf.Cos(theta) + rel * Mathf.Sin(theta)) * (ma + (mb - ma) * t);
		}

		public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
		{
			return SmoothDamp(current, target, ref currentVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);
		}

		public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
		{
			float vx = currentVelocity.x, vy = currentVelocity.y, vz = currentVelocity.z;
			// Each axis is limited to maxSpeed times smoothTime on its own. A diagonal move can
			// therefore exceed that limit, by up to the square root of 3 on all three axes. Unity
			// limits the length of the whole change vector.
			float maxPerAxis = maxSpeed;
			Vector3 result = new Vector3(
				Mathf.SmoothDamp(current.x, target.x, ref vx, smoothTime, maxPerAxis, deltaTime),
				Mathf.SmoothDamp(current.y, target.y, ref vy, smoothTime, maxPerAxis, deltaTime),
				Mathf.SmoothDamp(current.z, target.z, ref vz, smoothTime, maxPerAxis, deltaTime));
			currentVelocity = new Vector3(vx, vy, vz);
			return result;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
		public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

		public override bool Equals(object other) { return other is Vector3 v && this.x.Equals(v.x) && this.y.Equals(v.y) && this.z.Equals(v.z); }
		public override int GetHashCode() { return this.x.GetHashCode() ^ (this.y.GetHashCode() << 2) ^ (this.z.GetHashCode() >> 2); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", this.x, this.y, this.z); }
		public string ToString(string format) { return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", this.x.ToString(format), this.y.ToString(format), this.z.ToString(format)); }
	}

	public struct Vector4
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public float sqrMagnitude { get { return Dot(this, this); } }

		public static float Dot(Vector4 a, Vector4 b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

		public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
		public static bool operator ==(Vector4 a, Vector4 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
		public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }
		public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }

		public override bool Equals(object other) { return other is Vector4 v && this.x.Equals(v.x) && this.y.Equals(v.y) && this.z.Equals(v.z) && this.w.Equals(v.w); }
		public override int GetHashCode() { return this.x.GetHashCode() ^ (this.y.GetHashCode() << 2) ^ (this.z.GetHashCode() >> 2) ^ (this.w.GetHashCode() >> 1); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", this.x, this.y, this.z, this.w); }
	}

	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

		// Euler angles in degrees; the rotation applies z, then x, then y.
		public Vector3 eulerAngles
		{
			get
			{
				Quaternion q = this;
				float sinX = 2f * (q.w * q.x - q.y * q.z);
				float ex, ey, ez;
				if (Mathf.Abs(sinX) >= 0.99999f)
				{
					ex = Mathf.PI / 2f * Mathf.Sign(sinX);
					ey = Mathf.Atan2(2f * (q.w * q.y - q.x * q.z), 1f - 2f * (q.y * q.y + q.z * q.z));
					ez = 0f;
				}
				else
				{
					ex = Mathf.Asin(sinX);
					ey = Mathf.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
					ez = Mathf.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
				}
				return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
			}
			set { this = Euler(value); }
		}

		public static Quaternion Euler(float x, float y, float z)
		{
			return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
		}

		public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			axis = Vector3.Normalize(axis);
			float half = angle * Mathf.Deg2Rad * 0.5f;
			float s = Mathf.Sin(half);
			return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
		}

		public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

		public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
		{
			forward = Vector3.Normalize(forward);
			if (forward == Vector3.zero)
			{
				return identity;
			}
			Vector3 right = Vector3.Normalize(Vector3.Cross(upwards, forward));
			if (right == Vector3.zero)
			{
				return FromToRotation(Vector3.forward, forward);
			}
			Vector3 up = Vector3.Cross(forward, right);
			// Rotation matrix with columns right, up, forward.
			float m00 = right.x, m01 = up.x, m02 = forward.x;
			float m10 = right.y, m11 = up.y, m12 = forward.y;
			float m20 = right.z, m21 = up.z, m22 = forward.z;
			float trace = m00 + m11 + m22;
			Quaternion q;
			if (trace > 0f)
			{
				float s = Mathf.Sqrt(trace + 1f) * 2f;
				q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			}
			else if (m00 > m11 && m00 > m22)
			{
				float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
				q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			else if (m11 > m22)
			{
				float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
				q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			else
			{
				float s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
				q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
			}
			return Normalize(q);
		}

		public static Quaternion FromToRotation(Vector3 from, Vector3 to)
		{
			from = Vector3.Normalize(from);
			to = Vector3.Normalize(to);
			float dot = Vector3.Dot(from, to);
			if (dot < -0.999999f)
			{
				Vector3 axis = Vector3.Cross(Vector3.right, from);
				if (axis.sqrMagnitude < 1E-06f)
				{
					axis = Vector3.Cross(Vector3.up, from);
				}
				return AngleAxis(180f, axis);
			}
			Vector3 c = Vector3.Cross(from, to);
			return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
		}

		public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : q; }
		public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

		private static Quaternion Normalize(Quaternion q)
		{
			float m = Mathf.Sqrt(Dot(q, q));
			return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
		}

		public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }

		private static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
		{
			if (Dot(a, b) < 0f)
			{
				b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
			}
			return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
		}

		public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
		{
			t = Mathf.Clamp01(t);
			float dot = Dot(a, b);
			if (dot < 0f)
			{
				b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
				dot = -dot;
			}
			if (dot > 0.9995f)
			{
				return LerpUnclamped(a, b, t);
			}
			float theta = Mathf.Acos(dot);
			float sin = Mathf.Sin(theta);
			float wa = Mathf.Sin((1f - t) * theta) / sin;
			float wb = Mathf.Sin(t * theta) / sin;
			return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
		}

		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			Vector3 u = new Vector3(q.x, q.y, q.z);
			Vector3 t = 2f * Vector3.Cross(u, v);
			return v + q.w * t + Vector3.Cross(u, t);
		}

		public static bool operator ==(Quaternion a, Quaternion b) { return Dot(a, b) > 0.999999f; }
		public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }

		public override bool Equals(object other) { return other is Quaternion q && this.x.Equals(q.x) && this.y.Equals(q.y) && this.z.Equals(q.z) && this.w.Equals(q.w); }
		public override int GetHashCode() { return this.x.GetHashCode() ^ (this.y.GetHashCode() << 2) ^ (this.z.GetHashCode() >> 2) ^ (this.w.GetHashCode() >> 1); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", this.x, this.y, this.z, this.w); }
	}

	public struct Matrix4x4
	{
		// Row-major: m[row * 4 + column].
		private float[] m;

		private float[] M { get { if (this.m == null) this.m = new float[16]; return this.m; } }

		public float this[int row, int column]
		{
			get { return this.M[row * 4 + column]; }
			set { this.M[row * 4 + column] = value; }
		}

		public static Matrix4x4 zero { get { return new Matrix4x4 { m = new float[16] }; } }

		public static Matrix4x4 identity
		{
			get
			{
				Matrix4x4 r = zero;
				r[0, 0] = r[1, 1] = r[2, 2] = r[3, 3] = 1f;
				return r;
			}
		}

		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			Matrix4x4 r = identity;
			Vector3 cx = q * new Vector3(s.x, 0f, 0f);
			Vector3 cy = q * new Vector3(0f, s.y, 0f);
			Vector3 cz = q * new Vector3(0f, 0f, s.z);
			for (int i = 0; i < 3; i++)
			{
				r[i, 0] = cx[i];
				r[i, 1] = cy[i];
				r[i, 2] = cz[i];
				r[i, 3] = pos[i];
			}
			return r;
		}

		public void SetTRS(Vector3 pos, Quaternion q, Vector3 s) { this = TRS(pos, q, s); }

		public Vector3 MultiplyPoint3x4(Vector3 v)
		{
			return new Vector3(
				this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z + this[0, 3],
				this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z + this[1, 3],
				this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z + this[2, 3]);
		}
	}

	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; this.a = 1f; }

		public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }
		public static Color green { get { return new Color(0f, 1f, 0f, 1f); } }
		public static Color blue { get { return new Color(0f, 0f, 1f, 1f); } }
		public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
		public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
		public static Color yellow { get { return new Color(1f, 0.921568632f, 0.0156862754f, 1f); } }
		public static Color cyan { get { return new Color(0f, 1f, 1f, 1f); } }
		public static Color magenta { get { return new Color(1f, 0f, 1f, 1f); } }
		public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
		public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

		public static Color operator +(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
		public static Color operator *(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a); }
		public static Color operator *(Color a, float b) { return new Color(a.r * b, a.g * b, a.b * b, a.a * b); }
		public static Color operator *(float b, Color a) { return a * b; }
		/// <summary>
		/// Every channel must match exactly in this stub. Unity's Color == compares approximately,
		/// the way Vector4 == does.
		/// </summary>
		public static bool operator ==(Color a, Color b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }
		public static bool operator !=(Color a, Color b) { return !(a == b); }

		public override bool Equals(object other) { return other is Color c && this == c; }
		public override int GetHashCode() { return this.r.GetHashCode() ^ (this.g.GetHashCode() << 2) ^ (this.b.GetHashCode() >> 2) ^ (this.a.GetHashCode() >> 1); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", this.r, this.g, this.b, this.a); }
		public string ToString(string format) { return string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", this.r.ToString(format), this.g.ToString(format), this.b.ToString(format), this.a.ToString(format)); }
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float left, float top, float width, float height) { this.x = left; this.y = top; this.width = width; this.height = height; }

		public static Rect MinMaxRect(float left, float top, float right, float bottom) { return new Rect(left, top, right - left, bottom - top); }

		public float xMin { get { return this.x; } set { float xMax = this.xMax; this.x = value; this.width = xMax - value; } }
		public float yMin { get { return this.y; } set { float yMax = this.yMax; this.y = value; this.height = yMax - value; } }
		public float xMax { get { return this.x + this.width; } set { this.width = value - this.x; } }
		public float yMax { get { return this.y + this.height; } set { this.height = value - this.y; } }
		public Vector2 position { get { return new Vector2(this.x, this.y); } set { this.x = value.x; this.y = value.y; } }
		public Vector2 center
		{
			get { return new Vector2(this.x + this.width / 2f, this.y + this.height / 2f); }
			set { this.x = value.x - this.width / 2f; this.y = value.y - this.height / 2f; }
		}

		public bool Contains(Vector2 point) { return point.x >= this.xMin && point.x < this.xMax && point.y >= this.yMin && point.y < this.yMax; }

		public static bool operator ==(Rect a, Rect b) { return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height; }
		public static bool operator !=(Rect a, Rect b) { return !(a == b); }

		public override bool Equals(object other) { return other is Rect r && this == r; }
		public override int GetHashCode() { return this.x.GetHashCode() ^ (this.width.GetHashCode() << 2) ^ (this.y.GetHashCode() >> 2) ^ (this.height.GetHashCode() >> 1); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", this.x, this.y, this.width, this.height); }
	}

	[Serializable]
	public class RectOffset
	{
		public int left;
		public int right;
		public int top;
		public int bottom;

		public RectOffset() { }

		public int horizontal { get { return this.left + this.right; } }
		public int vertical { get { return this.top + this.bottom; } }

		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "RectOffset (l:{0} r:{1} t:{2} b:{3})", this.left, this.right, this.top, this.bottom); }
	}

	public struct Bounds
	{
		private Vector3 m_Center;
		private Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size) { this.m_Center = center; this.m_Extents = size * 0.5f; }

		public Vector3 center { get { return this.m_Center; } set { this.m_Center = value; } }
		public Vector3 size { get { return this.m_Extents * 2f; } set { this.m_Extents = value * 0.5f; } }
		public Vector3 extents { get { return this.m_Extents; } set { this.m_Extents = value; } }
		public Vector3 min { get { return this.m_Center - this.m_Extents; } set { this.SetMinMax(value, this.max); } }
		public Vector3 max { get { return this.m_Center + this.m_Extents; } set { this.SetMinMax(this.min, value); } }

		public void SetMinMax(Vector3 min, Vector3 max)
		{
			this.m_Extents = (max - min) * 0.5f;
			this.m_Center = min + this.m_Extents;
		}

		public void Encapsulate(Vector3 point) { this.SetMinMax(Vector3.Min(this.min, point), Vector3.Max(this.max, point)); }
		public void Encapsulate(Bounds bounds) { this.Encapsulate(bounds.min); this.Encapsulate(bounds.max); }

		// Slab test along the ray.
		public bool IntersectRay(Ray ray)
		{
			float enter = float.NegativeInfinity;
			float exit = float.PositiveInfinity;
			Vector3 min = this.min, max = this.max;
			for (int axis = 0; axis < 3; axis++)
			{
				float origin = ray.origin[axis];
				float direction = ray.direction[axis];
				if (Mathf.Abs(direction) < 1E-09f)
				{
					if (origin < min[axis] || origin > max[axis])
					{
						return false;
					}
					continue;
				}
				float t1 = (min[axis] - origin) / direction;
				float t2 = (max[axis] - origin) / direction;
				enter = Mathf.Max(enter, Mathf.Min(t1, t2));
				exit = Mathf.Min(exit, Mathf.Max(t1, t2));
			}
			return exit >= Mathf.Max(enter, 0f);
		}

		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", this.m_Center, this.m_Extents); }
	}

	public struct Ray
	{
		private Vector3 m_Origin;
		private Vector3 m_Direction;

		public Ray(Vector3 origin, Vector3 direction) { this.m_Origin = origin; this.m_Direction = direction.normalized; }

		public Vector3 origin { get { return this.m_Origin; } set { this.m_Origin = value; } }
		public Vector3 direction { get { return this.m_Direction; } set { this.m_Direction = value.normalized; } }

		public Vector3 GetPoint(float distance) { return this.m_Origin + this.m_Direction * distance; }
	}

	public struct Plane
	{
		private Vector3 m_Normal;
		private float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint) { this.m_Normal = inNormal.normalized; this.m_Distance = -Vector3.Dot(this.m_Normal, inPoint); }

		public Vector3 normal { get { return this.m_Normal; } set { this.m_Normal = value; } }

		public float GetDistanceToPoint(Vector3 point) { return Vector3.Dot(this.m_Normal, point) + this.m_Distance; }

		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, this.m_Normal);
			float ndot = -Vector3.Dot(ray.origin, this.m_Normal) - this.m_Distance;
			if (Mathf.Approximately(vdot, 0f))
			{
				enter = 0f;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0f;
		}
	}

	public struct Resolution
	{
		public int width;
		public int height;
		public int refreshRate;

		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0} x {1} @ {2}Hz", this.width, this.height, this.refreshRate); }
	}

	// Seedable generator shared by the whole program.
	public static class Random
	{
		/// <summary>
		/// Backed by System.Random, so a given seed yields other numbers than Unity's own generator
		/// does.
		/// </summary>
		private static System.Random generator = new System.Random(0);
		private static int currentSeed;

		public static int seed
		{
			get { return currentSeed; }
			set { InitState(value); }
		}

		public static void InitState(int seed)
		{
			currentSeed = seed;
			generator = new System.Random(seed);
		}

		/// <summary>
		/// Never answers 1 here, since NextDouble stays below 1. Unity's Random.value can return 1.
		/// </summary>
		public static float value { get { return (float)generator.NextDouble(); } }

		/// <summary>
		/// The result stays below max here. Unity's float Range can return max itself.
		/// </summary>
		public static float Range(float min, float max) { return min + (float)generator.NextDouble() * (max - min); }

		// Max is exclusive for integers; an empty range answers min.
		public static int Range(int min, int max) { return max > min ? generator.Next(min, max) : min; }

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do
				{
					v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
				}
				while (v.sqrMagnitude > 1f);
				return v;
			}
		}
	}

	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
	}

	public enum WrapMode
	{
		Loop = 2,
		PingPong = 4,
		Default = 0,
		Clamp = 1
	}

	// Hermite curve through sorted keys, clamped outside the keys' range unless the wrap modes loop.
	[Serializable]
	public class AnimationCurve
	{
		private List<Keyframe> keyList = new List<Keyframe>();

		public AnimationCurve() { }
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

		public WrapMode preWrapMode { get; set; }
		public WrapMode postWrapMode { get; set; }

		public Keyframe[] keys
		{
			get { return this.keyList.ToArray(); }
			set { this.keyList = new List<Keyframe>(value ?? new Keyframe[0]); this.keyList.Sort((a, b) => a.time.CompareTo(b.time)); }
		}

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			float tangent = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
		}

		public float Evaluate(float time)
		{
			int count = this.keyList.Count;
			if (count == 0)
			{
				return 0f;
			}
			Keyframe first = this.keyList[0];
			Keyframe last = this.keyList[count - 1];
			if (count == 1)
			{
				return first.value;
			}
			float span = last.time - first.time;
			if (time < first.time)
			{
				time = this.Wrap(this.preWrapMode, time, first.time, span);
			}
			else if (time > last.time)
			{
				time = this.Wrap(this.postWrapMode, time, first.time, span);
			}
			if (time <= first.time)
			{
				return first.value;
			}
			if (time >= last.time)
			{
				return last.value;
			}
			for (int index = 1; index < count; index++)
			{
				Keyframe k1 = this.keyList[index];
				if (time <= k1.time)
				{
					Keyframe k0 = this.keyList[index - 1];
					float dt = k1.time - k0.time;
					if (dt <= 0f)
					{
						return k1.value;
					}
					float t = (time - k0.time) / dt;
					float t2 = t * t;
					float t3 = t2 * t;
					float h00 = 2f * t3 - 3f * t2 + 1f;
					float h10 = t3 - 2f * t2 + t;
					float h01 = -2f * t3 + 3f * t2;
					float h11 = t3 - t2;
					if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
					{
						return k0.value;
					}
					return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
				}
			}
			return last.value;
		}

		private float Wrap(WrapMode mode, float time, float start, float span)
		{
			if (span <= 0f)
			{
				return start;
			}
			if (mode == WrapMode.Loop)
			{
				return start + Mathf.Repeat(time - start, span);
			}
			if (mode == WrapMode.PingPong)
			{
				return start + Mathf.PingPong(time - start, span);
			}
			return time;
		}
	}
}
