using System;



using SlimDX;
using Zalrafen.Kernel.Tools;



namespace Zalrafen.Basics

{
	using VPoint = SlimDX.Vector2;

	using VPoint3 = SlimDX.Vector3;

	using VLine = SlimDX.Vector4;



	/// <summary>
	/// Angles are folded into [0, π) so opposite directions count as parallel; e.g. (1,1) and
	/// (-1,-1) both give π/4.
	/// </summary>
	public class LineIntersect

	{

		/// <summary>

		/// Minimal angle that lines would be consider as parallel

		/// </summary>

		public static readonly double MinAngleDiff4Intersetion = 0.000001;



		/// <summary>

		/// judge whether 2 lines intersect

		/// </summary>

		/// <param name="direct1">the direction vector of line1</param>

		/// <param name="direct2">the direction vector of line2</param>

		/// <returns>whether the two lines intersect or not.</returns>

		public static IntersectionState IsIntersecting(VPoint direct1, VPoint direct2)

		{

			// Vertical directions are handled first because only a zero X is checked here; one
			// vertical and one non-vertical always intersect.
			if(direct1.X == 0.0f || direct2.X == 0.0f)

			{

				if(direct1.X== direct2.X)

				{

					return IntersectionState.Parallel;

				}

				else

				{

					return IntersectionState.Intersecting;

				}

			}



			double dbAngle1;

			double dbAngle2;

			if(direct1.Y == 0.0f)

			{

				dbAngle1 = 0.0;

			}

			else

			{

				dbAngle1 = Math.Atan2(direct1.Y, direct1.X);

			}



			if(direct2.Y == 0.0)

			{

				dbAngle2 = 0.0;

			}

			else

			{

				dbAngle2 = Math.Atan2(direct2.Y, direct2.X);

			}



			if(dbAngle1 < 0.0)

			{

				// Maps a negative angle onto its opposite direction, e.g. -π/4 becomes 3π/4.
				dbAngle1 = Math.PI + dbAngle1;

			}



			if(dbAngle2 < 0.0)

			{

				dbAngle2 = Math.PI + dbAngle2;

			}



			// Angles closer than MinAngleDiff4Intersetion radians count as parallel.
			if(dbAngle1 == dbAngle2 ||

				Math.Abs(dbAngle1 - dbAngle2) < LineIntersect.MinAngleDiff4Intersetion)

			{

				//if direction is same, then lines are parallel

				return IntersectionState.Parallel;

			}

			else

			{

				return IntersectionState.Intersecting;

			}



		}





		/// <summary>

		/// judge whether 2 lines intersect

		/// </summary>

		/// <param name="start1">line1's start point</param>

		/// <param name="direct1">the direction vector of line1</param>

		/// <param name="start2">line2's start point</param>

		/// <param name="direct2">the direction vector of line2</param>

		/// <returns>whether the two lines intersect or not.</returns>

		public static IntersectionState IsIntersecting(VPoint start1, VPoint direct1, VPoint start2, VPoint direct2)

		{

			if(direct1.X == 0.0f || direct2.X == 0.0f)

			{

				if(direct1.X== direct2.X)

				{

					// For two vertical lines, only equal X start coordinates make them the same
					// line.
					if(start1.X == start2.X)

					{

						//if x coordinates are same, the lines are congruent.

						return IntersectionState.Congruent;

					}

					else

					{

						return IntersectionState.Parallel;

					}

				}

				else

				{

					return IntersectionState.Intersecting;

				}

			}



			double dbAngle1;

			double dbAngle2;

			if(direct1.Y == 0.0f)

			{

				dbAngle1 = 0.0;

			}

			else

			{

				dbAngle1 = Math.Atan2(direct1.Y, direct1.X);

			}



			if(direct2.Y == 0.0)

			{

				dbAngle2 = 0.0;

			}

			else

			{

				dbAngle2 = Math.Atan2(direct2.Y, direct2.X);

			}



			if(dbAngle1 < 0.0)

			{

				dbAngle1 = Math.PI + dbAngle1;

			}



			if(dbAngle2 < 0.0)

			{

				dbAngle2 = Math.PI + dbAngle2;

			}



			if(dbAngle1 == dbAngle2 ||

				Math.Abs(dbAngle1 - dbAngle2) < LineIntersect.MinAngleDiff4Intersetion)

			{

				//if direction is same, then lines are parallel

				return IntersectionState.Parallel;

			}

			else

			{

				return IntersectionState.Intersecting;

			}



		}





		/// <summary>

		/// judge whether 2 lines intersect

		/// </summary>

		/// <param name="point1X">line1's start point X</param>

		/// <param name="point1Y">line1's start point Y</param>

		/// <param name="point2X">line1's end point X</param>

		/// <param name="point2Y">line1's end point Y</param>

		/// <param name="point3X">line2's start point X</param>

		/// <param name="point3Y">line2's start point Y</param>

		/// <returns>whether the two lines intersect or not.</returns>

		public static IntersectionState IsIntersecting(float point1X, float point1Y, float point2X, float point2Y, float point3X, float point3Y)

		{

			//calculate line1's direction vector

			float direct1X = point2X - point1X;

			// The second direction runs from point2 to point3, so the two segments share point2.
			float direct2X = point3X - point2X;



			float direct1Y = point2Y - point1Y;

			float direct2Y = point3Y - point2Y;



			// A zero-length segment has no direction, so the result is None.
			if((direct1X == 0.0f && direct1Y == 0.0f) ||

				(direct2X == 0.0f && direct2Y == 0.0f))

			{

				//overlapped point

				return IntersectionState.None;

			}



			if(direct1X == 0.0f || direct2X == 0.0f)

			{

				if(direct1X== direct2X)

				{

					if(point1X == point2X)

					{

						//if x coordinates are same, the lines are congruent.

						return IntersectionState.Congruent;

					}

					else

					{

						return IntersectionState.Parallel;

					}

				}

				else

				{

					return IntersectionState.Intersecting;

				}

			}



			//calculate angles of each line

			double dbAngle1;

			double dbAngle2;

			if(direct1Y == 0.0f)

			{

				dbAngle1 = 0.0;

			}

			else

			{

				dbAngle1 = Math.Atan2(direct1Y, direct1X);

			}



			if(direct2Y == 0.0)

			{

				dbAngle2 = 0.0;

			}

			else

			{

				dbAngle2 = Math.Atan2(direct2Y, direct2X);

			}



			if(dbAngle1 < 0.0)

			{

				dbAngle1 = Math.PI + dbAngle1;

			}



			if(dbAngle2 < 0.0)

			{

			dbAngle2 = Math.PI + dbAngle2;

			}



			if(dbAngle1 == dbAngle2 ||

			Math.Abs(dbAngle1 - dbAngle2) < LineIntersect.MinAngleDiff4Intersetion)

			{

				//if direction is same, then lines are parallel

				return IntersectionState.Parallel;

			}

			else

			{

				return IntersectionState.Intersecting;

			}

		}



		/// <summary>

		/// calculate intersection point of 2 lines

		/// </summary>

		/// <param name="rotCenter">center of rotation</param>

		/// <param name="angle">angle of the rotating line</param>

		/// <param name="lineStart">start point of the second line</param>

		/// <param name="lineEnd">end point of the second line</param>

		/// <param name="intersection">intersection point</param>

		/// <returns>whether the rotating line(from rotation center to rotation point) 

		/// intersects with the second line.</returns>

		public static bool GetIntersection2D(VPoint rotCenter, 

			double angle, 

			VPoint lineStart, 

			VPoint lineEnd,

			out VPoint intersection)

		{

			intersection = new VPoint(0.0f, 0.0f); 



			float x = 0.0f, y = 0.0f;



			// A degenerate second line has no slope, so no intersection is reported.
			if(lineStart.X == lineEnd.X && lineStart.Y == lineEnd.Y)

			{

				//overlapped points

				return false;

			}



			//Shift the rotation center to origin

			float shiftX = rotCenter.X;

			float shiftY = rotCenter.Y;



			// Shifting everything so the rotation center is at the origin lets the rotating line's
			// intercept stay zero.
			if(rotCenter.X != 0.0f)

			{

				rotCenter.X = 0.0f;

				lineStart.X = lineStart.X - shiftX;

				lineEnd.X = lineEnd.X - shiftX;

			}



			if(rotCenter.Y != 0.0f)

			{

				rotCenter.Y = 0.0f;

				lineStart.Y = lineStart.Y - shiftY;

				lineEnd.Y = lineEnd.Y - shiftY;

			}



			//slope of rotation line

			float slopeOfRotatingLine;

			// Only the exact values π/2 and 3π/2 are treated as vertical; other angles go through
			// Tan.
			if(angle == Math.PI/2 || angle == Math.PI*3/2)

			{

				slopeOfRotatingLine = float.PositiveInfinity;

			}

			else

			{

				slopeOfRotatingLine = (float)Math.Tan(angle);

			}



			//intercept of rotation line

			float interceptOfRotatingLine = 0.0f;



			//slope of line to be intersected

			float slopeOfLine;

			float interceptOfLine = 0.0f;

			if(lineStart.X == lineEnd.X)

			{

				slopeOfLine = float.PositiveInfinity;

			}

			else

			{

				slopeOfLine = (lineStart.Y - lineEnd.Y) / (lineStart.X - lineEnd.X);

				interceptOfLine = lineStart.Y - slopeOfLine * lineStart.X;

			}



			// Equal slopes, or both vertical, mean parallel or overlapping lines; both report
			// false.
			if(slopeOfRotatingLine == slopeOfLine ||

				(float.IsInfinity(slopeOfRotatingLine) && float.IsInfinity(slopeOfLine)))

			{

				//if two lines are parallel, they have no intersection, or the two are the same line by overlapping.

				return false;

			}



			if(float.IsInfinity(slopeOfRotatingLine))

			{

				x = 0.0f;

				// The rotating line is the Y axis here, so the intersection is at the other line's
				// intercept.
				y = interceptOfLine;

			}

			else if(float.IsInfinity(slopeOfLine))

			{

				x = lineStart.X;

				y = slopeOfRotatingLine * x + interceptOfRotatingLine;

			}

			else

			{

				x = (interceptOfLine - interceptOfRotatingLine) / (slopeOfRotatingLine - slopeOfLine);

				y = slopeOfRotatingLine*x + interceptOfRotatingLine;				

			}



			// The point is shifted back from the rotation center's frame to the original frame.
			intersection.X = x + shiftX;

			intersection.Y = y + shiftY;



			return true;

		}

		/// <summary>

		/// calculate intersection point of 2 lines

		/// </summary>

		/// <param name="start1">start point of line 1</param>

		/// <param name="direct1">direction vector of line 1</param>

		/// <param name="start2">start point of line 2</param>

		/// <param name="direct2">direction vector of line 2</param>

		/// <param name="intersection">intersection point</param>

		/// <returns>intersection state</returns>

		public static IntersectionState GetIntersection2D(VPoint3 start1, VPoint3 direct1, VPoint3 start2, VPoint3 direct2, out VPoint intersection)

		{

			// Z components are dropped; the lines are intersected in the XY plane only.
			return GetIntersection2D(new VPoint(start1.X, start1.Y), new VPoint(direct1.X, direct1.Y),

										new VPoint(start2.X, start2.Y), new VPoint(direct2.X, direct2.Y), 

										out intersection);

		}



		/// <summary>

		/// calculate intersection point of 2 lines

		/// </summary>

		/// <param name="start1">start point of line1</param>

		/// <param name="direct1">direction vector of line1</param>

		/// <param name="start2">start point of line2</param>

		/// <param name="direct2">direction vector of line2</param>

		/// <param name="intersection">intersection point</param>

		/// <returns></returns>

		public static IntersectionState GetIntersection2D(VPoint start1, VPoint direct1, VPoint start2, VPoint direct2, out VPoint intersection)

		{

			intersection = new VPoint();



			//condition lines are vertical

			#region Vertical



			if(direct1.X == 0.0f || direct2.X== 0.0f)

			{

				if(direct1.X == direct2.X)

				{

					if(start1.X == start2.X)

					{

						return IntersectionState.Congruent;

					}

					else

					{

						return IntersectionState.Parallel;

					}

				}

				else

				{

					if(direct1.X == 0.0f)

					{

						intersection.X = start1.X;

						// Line 1 is vertical at start1.X; this finds Y on line 2 at that X.
						intersection.Y = start2.Y - (start2.X - start1.X) * direct2.Y / direct2.X;

					}

					else

					{

					intersection.X = start2.X;

					intersection.Y =start1.Y - (start1.X - start2.X) * direct1.Y / direct1.X;

					}



					return IntersectionState.Intersecting;

				}

			}

			#endregion



			#region CalCulate Angles

			//calculate angle of each line

			double dbAngle1;

			double dbAngle2;

			if(direct1.Y == 0.0f)

			{

				dbAngle1 = 0.0;

			}

			else

			{

				dbAngle1 = Math.Atan2(direct1.Y, direct1.X);

			}



			if(direct2.Y == 0.0)

			{

				dbAngle2 = 0.0;

			}

			else

			{

				dbAngle2 = Math.Atan2(direct2.Y, direct2.X);

			}



			if(dbAngle1 < 0.0)

			{

				dbAngle1 = Math.PI + dbAngle1;

			}



			if(dbAngle2 < 0.0)

			{

			dbAngle2 = Math.PI + dbAngle2;

			}

			#endregion



			#region Angles are same( Parallel)

			if(dbAngle1 == dbAngle2 ||

			Math.Abs(dbAngle1 - dbAngle2) < LineIntersect.MinAngleDiff4Intersetion)

			{

				//if direction is same, then lines are parallel

				return IntersectionState.Parallel;

			}

			#endregion



			float m1 = direct1.Y/ direct1.X;

			// This is the Y intercept of line 1, e.g. start (0,2) with direction (1,1) gives n1 =
			// 2.
			float n1 = (start1.Y * (start1.X + direct1.X) - start1.X* (start1.Y + direct1.Y)) / direct1.X;



			float m2 = direct2.Y/ direct2.X;

			float n2 = (start2.Y * (start2.X + direct2.X) - start2.X* (start2.Y + direct2.Y)) / direct2.X;

			// Solves m1·x + n1 = m2·x + n2; m1 differs from m2 because parallel lines were already
			// rejected.
			intersection.X = (n2-n1) / (m1 -m2);

			intersection.Y = intersection.X* m1 + n1;



			return IntersectionState.Intersecting;



		}

	}

}
