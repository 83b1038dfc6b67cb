/*
 * Turns a single touch stroke into circle or swipe events, and also reports single taps and
 * tap-and-hold. The nested ABS handler receives touch begin, move and end callbacks. It binds the
 * first touch, records stroke points once movement passes the configured pixel threshold, and on
 * release calls InterpretPattern. InterpretPattern resamples the stroke to 64 points, rotates it,
 * normalizes it and compares it against the built-in templates using a golden-section angle
 * search. It fires the matching event only if the score beats 0.8. ValidateComponent2 polls the
 * shared tap start time and positions on each validation pass to detect tap-and-hold while the
 * finger stays down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Input;
using SlimDX;
using System.Runtime.Serialization;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	[MetaData]
    public class GesturePatternRecognition : GestureBase,
		IValueGenerator, IDoNotOptimize
	{
		#region Callouts

		/// <summary>
		/// One reference stroke. InterpretPattern maps the name string to an event, so a name must
		/// equal one of the literals compared there. The points list must hold exactly 64 points,
		/// centred on the origin. rotationInvariant chooses whether DistanceAtAngle ignores the
		/// stroke's indicative angle.
		/// </summary>
		[Localizable(false)]
		protected struct PatternTemplate
		{
			public string name;
			public bool rotationInvariant;
			public List<Vector2> points;
			public PatternTemplate(string name, bool rotationInvariant)
            {
				this.name = name;
				this.rotationInvariant = rotationInvariant;
				this.points = null;
            }
		}

		#endregion

		#region Fields

		protected VBoolean _BehaviorScreenAligned;
		protected VEvent _NoMatch;
		protected VEvent _CircleCW;
		protected VEvent _CircleCCW;
		protected VEvent _SwipeLeft;
		protected VEvent _SwipeRight;
		protected VEvent _SwipeUp;
		protected VEvent _SwipeDown;
		protected VEvent _SingleTap;
		protected VEvent _TapAndHold;

		/// <summary>
		/// Count of evenly spaced points every stroke is resampled to; InterpretPattern rejects any
		/// other count.
		/// </summary>
		private const int RESAMPLING_NUMBER = 64;
		/// <summary>
		/// Strokes whose total path length is below this, in input coordinate units, are treated as
		/// no movement and yield an empty resample.
		/// </summary>
		private const float RESAMPLE_MINIMUM_LENGTH = 0.01f;
		private const float MIN_ANGLE = -45f;
		private const float MAX_ANGLE = 45f;
		private const float DELTA_ANGLE = 2f;
		/// <summary>
		/// Minimum match score for a named gesture to fire; with the normalization in
		/// MatchToPatterns, 0.8 means an average point distance below about 0.141.
		/// </summary>
		private const float SCORE_THRESHOLD = 0.8f;

		#endregion

		#region Properties

		[VCategory("Behavior")]
		[Sort(5)]
		[DefaultValue(true)]
		public bool BehaviorScreenAligned
		{
			get { return _BehaviorScreenAligned.Value; }
			set { _BehaviorScreenAligned.SetValue(value); }
		}

		#endregion

		#region Members

		private Touch PrimaryActiveTouch
        {
            get;
            set;
        }

        /// <summary>
        /// Stroke samples for the bound touch, filled by ABS.TouchHasMoved only while
        /// IsGestureProcessing is set, and cleared after interpretation, reset or release.
        /// </summary>
        private List<Vector2> recordedPoints;

		/// <summary>
		/// A gesture counts as active exactly while a touch is bound, from TouchHasBegun until
		/// TouchHasEnded or a reset clears it.
		/// </summary>
		public override bool IsGestureActive
		{
			get
			{
				return PrimaryActiveTouch != null;
			}
		}

		private List<PatternTemplate> PatternTemplates
		{
			get;
			set;
		}

		/// <summary>
		/// Copy of the screen-aligned setting, refreshed in ValidateComponent2 when group A is
		/// dirty. The touch handler reads this copy instead of the live value.
		/// </summary>
		private bool CachedScreenAligned
		{
			get;
			set;
		}

		/// <summary>
		/// Set when a touch begins and cleared once tap-and-hold fires, or when the touch ends or
		/// is reset, so tap-and-hold fires at most once per touch.
		/// </summary>
		private bool CheckForTapAndHold
		{
			get;
			set;
		}

		private double SingleTapStartTime
		{
			get;
			set;
		}

		private Vector2 PrimaryTouchStartPosition
		{
			get;
			set;
		}

		private Vector2 SingleTapStartPosition
		{
			get;
			set;
		}

		private Vector2 SingleTapCurrentPosition
		{
			get;
			set;
		}

		#endregion


		#region ctor

		public GesturePatternRecognition(VSite site, string name)
			: base(site, name)
		{
			// Each event is also written to and read from the serializer, so adding one here also
			// requires adding it to Serialize and Deserialize in the same position.
			_BehaviorScreenAligned = new VBoolean(BGroup.A, this, true);
			_NoMatch = new VStaticEvent(BGroup.b, this, "No Match", "Control", SR.Touch_descr_NoMatch, "*");
			_CircleCW = new VStaticEvent(BGroup.b, this, "Circle CW", "Control", SR.Touch_descr_CircleCW, "*");
			_CircleCCW = new VStaticEvent(BGroup.b, this, "Circle CCW", "Control", SR.Touch_descr_CircleCCW, "*");
			_SwipeLeft = new VStaticEvent(BGroup.b, this, "Swipe Left", "Control", SR.Touch_descr_SwipeLeft, "*");
			_SwipeRight = new VStaticEvent(BGroup.b, this, "Swipe Right", "Control", SR.Touch_descr_SwipeRight, "*");
			_SwipeUp = new VStaticEvent(BGroup.b, this, "Swipe Up", "Control", SR.Touch_descr_SwipeUp, "*");
			_SwipeDown = new VStaticEvent(BGroup.b, this, "Swipe Down", "Control", SR.Touch_descr_SwipeDown, "*");

			_SingleTap = new VStaticEvent(BGroup.z, this, "SingleTap", "Control", SR.Touch_descr_SingleTap, "*");
			_TapAndHold = new VStaticEvent(BGroup.z, this, "TapAndHold", "Control", SR.Touch_descr_TapAndHold, "*");

			_BehaviorScreenAligned.Favored = true;

			_Reset.Favored = false;
			_NoMatch.Favored = true;

			_CircleCW.Favored = true;
			_CircleCCW.Favored = true;

			_SwipeLeft.Favored = true;
			_SwipeRight.Favored = true;
			_SwipeUp.Favored = true;
			_SwipeDown.Favored = true;

			_SingleTap.Favored = true;
			_TapAndHold.Favored = true;

			this.recordedPoints = new List<Vector2>();

			// Templates are rebuilt rather than stored, so both this constructor and
			// OnDeserialization must call GenerateDefaultPatterns.
			PatternTemplates = new List<PatternTemplate>();
			GenerateDefaultPatterns();

			_BehaviorApply.Hidden = true;
			_ResetOnLoad.Hidden = true;
		}

		#endregion
		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize must read the same version and then the same ten objects in exactly this
			// order; reordering either side would cast each object to the wrong field.
			serializer.WriteVersion((byte)4);

			// Version 0
			serializer.Write(_CircleCW);
			serializer.Write(_CircleCCW);
			serializer.Write(_SwipeLeft);
			serializer.Write(_SwipeRight);
			serializer.Write(_SwipeUp);
			serializer.Write(_SwipeDown);
			serializer.Write(_BehaviorScreenAligned);
			serializer.Write(_NoMatch);
			serializer.Write(_SingleTap);
			serializer.Write(_TapAndHold);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(4);

			// Version 0
			_CircleCW = (VStaticEvent)deserializer.ReadObject();
			_CircleCCW = (VStaticEvent)deserializer.ReadObject();
			_SwipeLeft = (VStaticEvent)deserializer.ReadObject();
			_SwipeRight = (VStaticEvent)deserializer.ReadObject();
			_SwipeUp = (VStaticEvent)deserializer.ReadObject();
			_SwipeDown = (VStaticEvent)deserializer.ReadObject();
			_BehaviorScreenAligned = (VBoolean)deserializer.ReadObject();
			_NoMatch = (VStaticEvent)deserializer.ReadObject();
			_SingleTap = (VEvent)deserializer.ReadObject();
			_TapAndHold = (VEvent)deserializer.ReadObject();

		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// Neither the recorded points nor the templates are serialized, so after loading they
			// are recreated here just as in the constructor.
			this.recordedPoints = new List<Vector2>();
			PatternTemplates = new List<PatternTemplate>();
			GenerateDefaultPatterns();

			_BehaviorApply.Hidden = true;
			_ResetOnLoad.Hidden = true;
		}

		#endregion

		#region Base methods

		/// <summary>
		/// Builds nine 64-point templates, all centred on the origin with a span of 1.0. For each
		/// circle, i times 360/63 degrees runs from 0 to exactly 360 at i = 63, closing the loop.
		/// It starts at (0, 0.5) and reaches (0.5, 0) at 90 degrees, which is clockwise with Y
		/// pointing up. The 1.05 and 1.2 variants overrun to 378 and 432 degrees to absorb
		/// overdrawn circles. Several templates share a name, and MatchToPatterns simply keeps
		/// whichever scores best.
		/// </summary>
		private void GenerateDefaultPatterns()
        {
			// Default clock-wise circle
			const int N = 64; // Number of points used when resampling.
			PatternTemplate newGesture = new PatternTemplate("Circle CW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				float circlePhi = (float)(i * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);
			newGesture = new PatternTemplate("Circle CW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				float circlePhi = (float)(i * 1.05f * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);
			newGesture = new PatternTemplate("Circle CW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				float circlePhi = (float)(i * 1.2f * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);

			// Default counter clock-wise circle
			newGesture = new PatternTemplate("Circle CCW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				// Negating the angle mirrors the same three circles into counter-clockwise ones,
				// starting at the same top point.
				float circlePhi = -1 * (float)(i * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);
			newGesture = new PatternTemplate("Circle CCW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				float circlePhi = -1 * (float)(i * 1.05f * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);
			newGesture = new PatternTemplate("Circle CCW", true);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				float circlePhi = -1 * (float)(i * 1.2f * (360f / 63) * Math.PI / 180f);
				newGesture.points.Add(new Vector2(0.5f * (float)Math.Sin(circlePhi),
					0.5f * (float)Math.Cos(circlePhi)));
			}

			this.PatternTemplates.Add(newGesture);

			// Default Swipe to Left
			newGesture = new PatternTemplate("Swipe Left", false);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				// Runs from x = 0.5 at i = 0 down to x = -0.5 at i = 63, on the x axis. The swipe
				// templates are not rotation invariant, so their direction is matched against the
				// stroke's original orientation.
				newGesture.points.Add(new Vector2(-1f * (i / 63f) + 0.5f, 0));
			}

			this.PatternTemplates.Add(newGesture);

			// Default Swipe to Right
			newGesture = new PatternTemplate("Swipe Right", false);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				newGesture.points.Add(new Vector2((i / 63f) - 0.5f, 0));
			}

			this.PatternTemplates.Add(newGesture);

			// Default Swipe Down
			newGesture = new PatternTemplate("Swipe Down", false);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				// Y falls from 0.5 to -0.5, which is downward with Y up; the Y flip in
				// ScaleAndTranslatePoints puts strokes into this same orientation.
				newGesture.points.Add(new Vector2(0, -1f * (i / 63f) + 0.5f));
			}

			this.PatternTemplates.Add(newGesture);

			// Default Swipe Up
			newGesture = new PatternTemplate("Swipe Up", false);
			newGesture.points = new List<Vector2>(N);
			for (int i = 0; i < N; i++)
			{
				newGesture.points.Add(new Vector2(0, (i / 63f) - 0.5f));
			}

			this.PatternTemplates.Add(newGesture);
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);
			// Group A holds the screen-aligned flag, so the cached copy is refreshed only when
			// that group is being validated.
			if ((groups & BGroup.A) != 0)
			{
				CachedScreenAligned = _BehaviorScreenAligned.Value;
			}

			if ((groups & BGroup.Z) != 0 && CheckForTapAndHold)
			{
				ProjectConfig.CFG_Gestures Cfg = renderer.UriManager.GetProjectFile().Config.Gestures;

				float TapAndHoldDuration = Cfg.TapAndHoldDuration;
				float MovementThresholdInPixels = Cfg.MovementThresholdInPixels;

				// Tap-and-hold fires once the touch has lasted the configured duration, provided
				// no stroke has started and the finger has stayed within the movement threshold of
				// where it landed.
				if (VRenderer.RendererUpTime - SingleTapStartTime >= TapAndHoldDuration)
				{
					if (!IsGestureProcessing && Vector2.Distance(SingleTapStartPosition, SingleTapCurrentPosition) < MovementThresholdInPixels)
					{
						// Clearing the flag before firing stops every later validation pass during
						// the same hold from firing again.
						CheckForTapAndHold = false;
						_TapAndHold.EnqueueFire(EventArgs.Empty);
					}
				}
			}

			return groups;
		}

		/// <summary>
		/// Runs the recognition pipeline on recordedPoints and always clears them, whatever the
		/// outcome. The steps must run in this order. The indicative angle is measured on the raw
		/// resampled path. Scaling and the Y flip come after the rotation, and DistanceAtAngle
		/// relies on that flip when it reapplies the angle.
		/// </summary>
		protected void InterpretPattern()
		{
			// 1. Resample the point path into a predefined number of evenly spaced points.
			List<Vector2> resampledPoints = ResamplePoints(recordedPoints);
			// A too-short or motionless stroke resamples to an empty list. Rounding in the
			// resampler could also give a count other than 64. In those cases nothing fires, not
			// even No Match.
			if (resampledPoints.Count != 64)
            {
				recordedPoints.Clear();
				return;
            }

			// 2. Calculate the indicative angle
			float indicativeAngle = RotateToIndicativeAngle(resampledPoints);

			// 3. Scale and translate points to center
			ScaleAndTranslatePoints(resampledPoints);

			// 4. Match the points to a predefined pattern template
			string bestMatchedGesture;
			float score;
			MatchToPatterns(resampledPoints, indicativeAngle, out bestMatchedGesture, out score);

			// 5. Only fire on an event when score is above 80% match.
			if (score > SCORE_THRESHOLD)
			{
				if (bestMatchedGesture == "Circle CW")
				{
					_CircleCW.EnqueueFire(EventArgs.Empty);
				}
				else if (bestMatchedGesture == "Circle CCW")
				{
					_CircleCCW.EnqueueFire(EventArgs.Empty);
				}
				else if (bestMatchedGesture == "Swipe Left")
				{
					_SwipeLeft.EnqueueFire(EventArgs.Empty);
				}
				else if (bestMatchedGesture == "Swipe Right")
				{
					_SwipeRight.EnqueueFire(EventArgs.Empty);
				}
				else if (bestMatchedGesture == "Swipe Up")
				{
					_SwipeUp.EnqueueFire(EventArgs.Empty);
				}
				else if (bestMatchedGesture == "Swipe Down")
				{
					_SwipeDown.EnqueueFire(EventArgs.Empty);
				}
				else
				{
					_NoMatch.EnqueueFire(EventArgs.Empty);
				}
			}
			else
			{
				_NoMatch.EnqueueFire(EventArgs.Empty);
			}

			// 6. Clear recorded points.
			recordedPoints.Clear();
		}

		/// <summary>
		/// Returns 64 points spaced evenly by arc length along the polyline, or an empty list for
		/// fewer than two inputs or a path shorter than RESAMPLE_MINIMUM_LENGTH. The input list is
		/// not modified. Example: a straight path of length 0.63 gets a step of 0.63 / 63 = 0.01.
		/// Sample k sits at distance 0.01 × k from the start, found by interpolating within the
		/// edge that contains it.
		/// </summary>
		protected static List<Vector2> ResamplePoints(List<Vector2> inputPoints)
		{
			// Empty list.
			if (inputPoints.Count < 2)
			{
				return new List<Vector2>();
			}

			// 1. Calculate the path length.
			float totalLength = 0;
			for (int idx = 0; idx < inputPoints.Count - 1; idx++)
			{
				totalLength += Vector2.Distance(inputPoints[idx + 1], inputPoints[idx]);
			}

			// No movement.
			if (totalLength < RESAMPLE_MINIMUM_LENGTH)
			{
				return new List<Vector2>();
			}

			// 2. Resample a predefined number (64) of evenly distributed points along the path.
			// Project the points along the path by using linear interpolation.
			List<Vector2> resampledPoints = new List<Vector2>();
			// Dividing by 63 rather than 64 places the first sample at the path start and the last
			// at its end, giving 64 points for 63 gaps.
			float resampledPathLength = totalLength / (RESAMPLING_NUMBER - 1);
			// Hard-set the first point of the resampled path to inputPoints[0].

			int howManyPointsInserted = 0;
			float accumulatedLength = 0;
			for (int idx = 0; idx < inputPoints.Count - 1; idx++)
			{
				float edgeLength = Vector2.Distance(inputPoints[idx + 1], inputPoints[idx]);

				// Duplicate points can be ignored. This is guaranteed to prevent a potential infinite loop below.
				if (edgeLength < 0.00001f)
				{
					continue;
				}

				// Emits every sample whose target distance falls within this edge, so one long
				// edge can produce many samples and a short one none. For sample 0 the
				// interpolation fraction is 0, so the first output equals inputPoints[0].
				while (howManyPointsInserted * resampledPathLength <= accumulatedLength + edgeLength)
				{
					double interpolation = (howManyPointsInserted * resampledPathLength - accumulatedLength) / edgeLength;
					resampledPoints.Add(inputPoints[idx] * (float)(1 - interpolation) + inputPoints[idx + 1] * (float)interpolation);
					howManyPointsInserted++;
				}
				accumulatedLength += edgeLength;
			}
			// Push back the last point of the path.
			if (resampledPoints.Count < RESAMPLING_NUMBER)
            {
				resampledPoints.Add(inputPoints[inputPoints.Count - 1]);
            }

			return resampledPoints;
		}

		// Utility function used by $1 algoritm
		protected static float RotateToIndicativeAngle(List<Vector2> inputPoints)
		{
			// Calculate centroid.
			Vector2 centroid = new Vector2(0, 0);
			foreach (Vector2 point in inputPoints)
			{
				centroid.X += point.X;
				centroid.Y += point.Y;
			}
			centroid.X /= inputPoints.Count;
			centroid.Y /= inputPoints.Count;

			double previousAngle = Math.Atan2(centroid.Y - inputPoints[0].Y, centroid.X - inputPoints[0].X);

			// Indicative angle is the angle between the centroid and the first point.
			// We rotate the path such that the indicative angle is exactly at 0 degrees.
			double rotationPhi = (-1.0 * previousAngle) + (Math.PI / 2.0);
			double cosRotPHi = Math.Cos(rotationPhi);
			double sinRotPhi = Math.Sin(rotationPhi);
			for (int i = 0; i < inputPoints.Count; i++)
			{
				float rotatedX = (float)((inputPoints[i].X - centroid.X) * cosRotPHi - (inputPoints[i].Y - centroid.Y) * sinRotPhi + centroid.X);
				float rotatedY = (float)((inputPoints[i].X - centroid.X) * sinRotPhi + (inputPoints[i].Y - centroid.Y) * cosRotPHi + centroid.Y);
				inputPoints[i] = new Vector2(rotatedX, rotatedY);
			}

			// The indicative angle in radians, expressed in degrees.
			return (float)(rotationPhi * (180.0 / Math.PI));
		}

		// Utility function used by $1 algoritm.
		protected static void ScaleAndTranslatePoints(List<Vector2> inputPoints)
		{
			// Scale the points so that the bounding box is 1.0 x 1.0
			float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
			foreach (Vector2 point in inputPoints)
			{
				minX = Math.Min(minX, point.X);
				maxX = Math.Max(maxX, point.X);
				minY = Math.Min(minY, point.Y);
				maxY = Math.Max(maxY, point.Y);
			}

			// Clamping to 0.0001 keeps a perfectly straight horizontal or vertical stroke from
			// causing a division by zero.
			float xSize = Math.Max(0.0001f, maxX - minX);
			float ySize = Math.Max(0.0001f, maxY - minY);

			// Use uniform scaling if the bounding box X and Y lengths are significantly different. This prevents X,Y distortion and, thus, incorrect gesture recognition.
			const float UNIFORM_SCALING_THRESHOLD = 0.3f;	//Ratio between X and Y is too high or too low if we need uniform scaling.
			// Example: a swipe 1.0 wide and 0.05 tall has a ratio of 0.05, so both axes are
			// divided by 1.0 and it stays a thin line. A circle 0.4 by 0.3 has a ratio of 0.75, so
			// it is stretched to fill a 1 × 1 box.
			bool useUniformScaling = (Math.Min(xSize / ySize, ySize / xSize) < UNIFORM_SCALING_THRESHOLD);

			for (int i = 0; i < inputPoints.Count; i++)
			{
				if (useUniformScaling)
				{
					float newX = inputPoints[i].X / Math.Max(xSize, ySize);
					float newY = inputPoints[i].Y / Math.Max(xSize, ySize);
					inputPoints[i] = new Vector2(newX, newY);
				}
				else
				{
					float newX = inputPoints[i].X / xSize;
					float newY = inputPoints[i].Y / ySize;
					inputPoints[i] = new Vector2(newX, newY);
				}
			}

			// Translate such that the centroid is the origin.
			// Calculate centroid.
			Vector2 centroid = new Vector2(0, 0);
			foreach (Vector2 point in inputPoints)
			{
				centroid.X += point.X;
				centroid.Y += point.Y;
			}
			centroid.X /= inputPoints.Count;
			centroid.Y /= inputPoints.Count;
			
			for (int i = 0; i < inputPoints.Count; i++)
			{
				inputPoints[i] = new Vector2(inputPoints[i].X - centroid.X, -1f * (inputPoints[i].Y - centroid.Y)); // Note flipping of y-axis direction because resampled points will be flipped back to the original coordinate space. This gives correct final interpretation of gesture.
			}
		}

		// Utility function used by $1 algoritm
		protected void MatchToPatterns(List<Vector2> resampledPoints, float indicativeAngle, out string bestMatchedGesture, out float score)
		{
			bestMatchedGesture = "";
			float bestDistance = float.MaxValue;

			// The search runs from -45 to 45 degrees and stops once the bracket is no wider than 2
			// degrees.
			float minAngle = -45.0f;
			float maxAngle = 45.0f;
			float deltaAngle = 2f;

			// Which pattern resulted in the best matching gesture?
			foreach (PatternTemplate pt in PatternTemplates)
			{
				float currentDistance = DistanceAtBestAngle(resampledPoints, indicativeAngle, pt, minAngle, maxAngle, deltaAngle);
				if (currentDistance < bestDistance)
				{
					bestDistance = currentDistance;
					bestMatchedGesture = pt.name;
				}
			}

			score = (float)(1.0 - (bestDistance / (0.5 * Math.Sqrt(2.0))));  // The normalization factor here corresponds to a bounding box that is 1.0 x 1.0, where 0.5 is half the diagonal length of a square having sides of length 1.0.
		}

		// Utility function used by $1 algoritm
		// Golden Section Search (originally from Press et al. (1993): section 10.2 “Golden Section Search in One Dimension,” in NUMERICAL RECIPES in The Art of Scientific Computing (Second Edition), Cambridge University Press, pp. 397-402, as presented in https://depts.washington.edu/aimgroup/proj/dollar/2007UIST-dollarN.pdf, page 13
		private static float DistanceAtBestAngle(List<Vector2> resampledPoints, float indicativeAngle, PatternTemplate template, float minAngle, float maxAngle, float deltaAngle)
		{
			float Phi = (float)(0.5 * (-1.0 + Math.Sqrt(5.0)));
			
			float x1 = Phi * minAngle + (1 - Phi) * maxAngle;
			float distanceAtX1 = DistanceAtAngle(resampledPoints, indicativeAngle, template, x1);
			float x2 = (1 - Phi) * minAngle + Phi * maxAngle;
			float distanceAtX2 = DistanceAtAngle(resampledPoints, indicativeAngle, template, x2);
			while (Math.Abs(maxAngle - minAngle) > deltaAngle)
			{
				if (distanceAtX1 < distanceAtX2)
				{
					maxAngle = x2;
					x2 = x1;
					distanceAtX2 = distanceAtX1;
					x1 = Phi * minAngle + (1 - Phi) * maxAngle;
					distanceAtX1 = DistanceAtAngle(resampledPoints, indicativeAngle, template, x1);
				}
				else
				{
					minAngle = x1;
					x1 = x2;
					distanceAtX1 = distanceAtX2;
					x2 = (1 - Phi) * minAngle + Phi * maxAngle;
					distanceAtX2 = DistanceAtAngle(resampledPoints, indicativeAngle, template, x2);
				}
			}
			// Only probed angles are returned; the bracket end points are never evaluated
			// themselves.
			return Math.Min(distanceAtX1, distanceAtX2);
		}

		// Utility function used by $1 algoritm
		private static float DistanceAtAngle(List<Vector2> resampledPoints, float indicativeAngle, PatternTemplate template, float angle)
		{
			float distance = 0;

			// Rotate the candidate gesture by the given degrees angle around its centroid.
			double degreesToRads = 0;
			if (template.rotationInvariant)
				degreesToRads = ((angle) / 180.0f) * Math.PI;
			else
				degreesToRads = ((angle + indicativeAngle) / 180.0f) * Math.PI;

			double phi = Math.Cos(degreesToRads);
			double phi2 = Math.Sin(degreesToRads);

			for (int i = 0; i < template.points.Count; i++)
			{
				float rotatedX = (float)((resampledPoints[i].X) * phi - (resampledPoints[i].Y) * phi2);
				float rotatedY = (float)((resampledPoints[i].X) * phi2 + (resampledPoints[i].Y) * phi);
				distance += (float)(Math.Sqrt((rotatedX - template.points[i].X) * (rotatedX - template.points[i].X) + (rotatedY - template.points[i].Y) * (rotatedY - template.points[i].Y)));
			}

			return distance / template.points.Count;
		}

		// Resets a grab gesture
		protected override void OnGestureReset()
		{
			// Releases the bound touch and discards any partial stroke, without firing events.
			this.PrimaryActiveTouch = null;
			this.CheckForTapAndHold = false;
			this.recordedPoints.Clear();
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.HierarchyLogic;
		}

		#endregion
		

		#region Touch handling

		/// <summary>
		/// Adapter between the input system and the recognizer. It binds at most one touch at a
		/// time and writes directly into the owner's tap, stroke and activity state.
		/// </summary>
		protected class ABS : GestureBase.ABS
		{
			private GesturePatternRecognition gesturePatternRecognition;
			/// <summary>
			/// Set only while TouchHasEnded replays its final position through TouchHasMoved, so
			/// that final move can record a point but cannot start a new stroke.
			/// </summary>
			private bool bIsTouchEnding;

			public ABS(GesturePatternRecognition gesturePatternRecognition)
				: base(gesturePatternRecognition)
			{
				this.gesturePatternRecognition = gesturePatternRecognition;
			}

			public override GestureMappingType GetGestureMappingType()
			{
				// In screen-aligned mode the touch is mapped in screen space; otherwise it is
				// mapped in the object's own space.
				if (gesturePatternRecognition.CachedScreenAligned == false)
				{
					return GestureMappingType.ObjectSpace;
				}
				return GestureMappingType.ScreenSpace;
			}

			public override bool HasBoundTouch(Touch touch)
			{
				return touch == gesturePatternRecognition.PrimaryActiveTouch;
			}

			public override void ReleaseAllTouches()
			{
				gesturePatternRecognition.PrimaryActiveTouch = null;
				gesturePatternRecognition.CheckForTapAndHold = false;
				gesturePatternRecognition.recordedPoints.Clear();
				base.ReleaseAllTouches();
			}

			public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
			{
				// Only the component's group filter decides; the touch type and method are
				// ignored.
				return (gesturePatternRecognition.GroupFilter & touchGroup) != 0;
			}

			protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
				// Only the first touch is bound; later fingers pass through to the base class
				// untouched while one is held.
				if (gesturePatternRecognition.PrimaryActiveTouch == null)
				{
					// Cache the touch start position
					float startPosX, startPosY;

					// Physical pads report their position in PadX and PadY instead of X and Y, so
					// the start position is taken from whichever pair applies.
					if (teEntry.Type != Touch.TouchType.PhysicalPad)
					{
						startPosX = teEntry.X;
						startPosY = teEntry.Y;
					}
					else
					{
						startPosX = teEntry.PadX;
						startPosY = teEntry.PadY;
					}

					gesturePatternRecognition.PrimaryActiveTouch = teEntry.Touch;
					gesturePatternRecognition.SingleTapStartTime = VRenderer.RendererUpTime;
					gesturePatternRecognition.PrimaryTouchStartPosition = new Vector2(startPosX, startPosY);
					gesturePatternRecognition.SingleTapStartPosition = new Vector2(startPosX, startPosY);
					gesturePatternRecognition.SingleTapCurrentPosition = new Vector2(startPosX, startPosY);

					// The start point is not added to recordedPoints; the stroke begins with the
					// first move that crosses the threshold.
					gesturePatternRecognition.CheckForTapAndHold = true;
				}

				base.TouchHasBegun(renderer, teEntry);
			}

			protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
			{
				if (teEntry.Touch == gesturePatternRecognition.PrimaryActiveTouch)
				{
					if (teEntry.Type != Touch.TouchType.PhysicalPad)
					{
						if (!bIsTouchEnding && gesturePatternRecognition.IsGestureProcessing == false)
						{
							// Check if we've exceeded the minimum 2D distance threshold.
							var viewport = renderer.Device.RenderSetupClusterViewport;
							float MovementThresholdInPixels = renderer.UriManager.GetProjectFile().Config.Gestures.MovementThresholdInPixels;
							// Touch positions are in viewport-relative units, so each axis delta
							// is multiplied by the viewport size in pixels. Example: with a width
							// of 1920 and a threshold of 10, an X change of 0.006 is about 11.5
							// pixels, so the stroke starts. Either axis alone can trigger it.
							if ((Math.Abs(teEntry.X - gesturePatternRecognition.PrimaryTouchStartPosition.X) * viewport.Width) >= MovementThresholdInPixels
								|| (Math.Abs(teEntry.Y - gesturePatternRecognition.PrimaryTouchStartPosition.Y) * viewport.Height) >= MovementThresholdInPixels)
							{
								gesturePatternRecognition.IsGestureProcessing = true;
								if (!gesturePatternRecognition.CachedScreenAligned)
								{
									// Exclusivity is requested only in object-space mode;
									// screen-aligned recognition leaves the touch available to
									// other handlers.
									renderer.InputManager.RequestExclusivityForTouch(renderer, gesturePatternRecognition, teEntry.Touch);
								}
								
							}
						}
						
						if(gesturePatternRecognition.IsGestureProcessing)
						{
							// Save the movement data
							gesturePatternRecognition.recordedPoints.Add(new Vector2(teEntry.X, teEntry.Y));
						}
						gesturePatternRecognition.SingleTapCurrentPosition = new Vector2(teEntry.X, teEntry.Y);
					}
					else
					{
						// Pad input has no movement threshold: any move of the bound touch starts
						// a stroke at once. Pad Y is negated when recorded.
						if (!bIsTouchEnding && gesturePatternRecognition.IsGestureProcessing == false)
						{
							gesturePatternRecognition.IsGestureProcessing = true;
							if (!gesturePatternRecognition.CachedScreenAligned)
							{
								renderer.InputManager.RequestExclusivityForTouch(renderer, gesturePatternRecognition, teEntry.Touch);
							}
						}

						if (gesturePatternRecognition.IsGestureProcessing)
						{
							// Save the movement data
							gesturePatternRecognition.recordedPoints.Add(new Vector2(teEntry.PadX, -teEntry.PadY));
						}
						gesturePatternRecognition.SingleTapCurrentPosition = new Vector2(teEntry.PadX, -teEntry.PadY);
					}
				}

				base.TouchHasMoved(renderer, teEntry);
			}

			protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
			{
				if (teEntry.Touch == gesturePatternRecognition.PrimaryActiveTouch)
				{
					// For final movement detection, also evaluate a potential final move without the Movement Threshold check
					bIsTouchEnding = true;
					// Replays the release position as a move, so a stroke already in progress gets
					// its final point. The flag prevents the replay from starting a new stroke.
					TouchHasMoved(renderer, teEntry);
					bIsTouchEnding = false;

					// The touch is unbound before interpretation, but IsGestureProcessing stays
					// set until the check at the end of this method. The single-tap test below
					// therefore sees that a stroke took place.
					gesturePatternRecognition.PrimaryActiveTouch = null;

					if (gesturePatternRecognition.IsGestureProcessing)
					{
						gesturePatternRecognition.InterpretPattern();
					}

					ProjectConfig.CFG_Gestures Cfg = renderer.UriManager.GetProjectFile().Config.Gestures;
					float SingleTapDuration = Cfg.SingleTapDuration;
					float MovementThresholdInPixels = Cfg.MovementThresholdInPixels;	// Same as for gesture pan start.
					var tapViewport = renderer.Device.RenderSetupClusterViewport;
					// A single tap needs all of these: a non-pad touch, release within the
					// configured duration, no stroke started, no cancellation, and movement within
					// the pixel threshold. The movement uses the combined length of both axes,
					// whereas stroke start checks each axis separately.
					if (teEntry.Type != Touch.TouchType.PhysicalPad 
						&& (VRenderer.RendererUpTime - gesturePatternRecognition.SingleTapStartTime) <= SingleTapDuration 
						&& gesturePatternRecognition.IsGestureProcessing == false
						&& isCanceled == false
						&& new Vector2((teEntry.X - gesturePatternRecognition.SingleTapStartPosition.X) * tapViewport.Width,
							(teEntry.Y - gesturePatternRecognition.SingleTapStartPosition.Y) * tapViewport.Height).Length() <= MovementThresholdInPixels)
					{
						gesturePatternRecognition._SingleTap.EnqueueFire(EventArgs.Empty);
					}
					gesturePatternRecognition.CheckForTapAndHold = false;
				}

				base.TouchHasEnded(renderer, teEntry, isCanceled);

				// This case can happen if one registers multiple touches, e.g. two fingers.
				// One of the gestures component is catching the first finger, but not the other. Now if you swipe first with the
				// registered finger, then with the non-registered, it never goes to false.
				if (gesturePatternRecognition.IsGestureActive == false && gesturePatternRecognition.IsGestureProcessing)
				{
					gesturePatternRecognition.IsGestureProcessing = false;
				}
			}
		}

		#endregion
	}
}
