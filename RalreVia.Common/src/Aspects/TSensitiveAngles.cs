using System.Collections.Generic;

namespace RalreVia.Common.Aspects
{
	/// <summary>
	/// Tracks a set of sensitive angles in a chart or relationship.  A sensitive angle is an angle that is exact in some way, such as
	/// an enter/leave angle between two chart points, or such as an aspect point between two planets.  (Exact conjunctions are not
	/// included.)  In particular, this object allows considering three or more points together in one place, where such things as 
	/// differences will be <i>duplicative</i> rather than independent.
	/// </summary>
	public class TSensitiveAngles
	{
		// local variables
		private double fMaxOrb;  // maximum orb of all aspects
		private bool fASOrbsSame; // apply/separate orbs are same for all chart types (natal,prog,tran)
		
		// properties
		/// <summary>
		/// List of all angles that are sensitive angles, sorted by angle.
		/// </summary>
		public List<TSensitiveAngle> angles { get; private set; } = new List<TSensitiveAngle>();
		/// <summary>
		/// List of all angles that are sensitive angles, unsorted (some external method may sort).
		/// </summary>
		public List<TSensitiveAngle> anglesUnsorted { get; private set; } = new List<TSensitiveAngle>();
		/// <summary>
		/// Number of angles that are exact aspects.
		/// </summary>
		public int numExactAspects { get; set; }

		public TSensitiveAngles()
		{

		}


		/// <summary>
		/// Initialize values based on a set of options.
		/// </summary>
		/// <param name="aspectSet">Aspect set to use.</param>
		/// <param name="aspChartType">Chart type to use.</param>
		/// <param name="aspPlanetType">Planet type to use.</param>
		/// <param name="includeEL">If true, include all Enter and Leave angles as well as apply and separate angles; 
		///		if false, only include applying and separating angles.</param>
		public void setOptions(TAspectSet aspectSet, TAspChartType aspChartType, TAspPlanetType aspPlanetType, bool includeEL)
		{
			int j;
			int jMin = 0;
			int jMax = 0;
			TSensitiveAngle sa;  // dummy descriptor
			int m, n;
			double angle1;
			double testOrb;
			double absOrb;
			TAspectID id;
			double testAngle;

			// allocate new arrays
			angles = new List<TSensitiveAngle>();
			anglesUnsorted = new List<TSensitiveAngle>();

			// This decides whether one enter/leave pair per side serves both direct and retrograde
			// motion, or whether each motion gets its own pair.
			fASOrbsSame = aspectSet.hasApplySepOrbsSameForChartType(aspChartType);

			// set bounds
			if (includeEL)
			{
				// Entries per aspect side are 3 (enter, exact, leave) when the apply and separate
				// orbs agree, and 5 (separate direct and retro pairs) when they differ. Without
				// includeEL only the exact entry is made. angleIsInOrb relies on these counts.
				if (fASOrbsSame)
				{
					jMin = -1;
					jMax = 1;
				}
				else
				{
					jMin = -2;
					jMax = 2;
				}
			}
			else
			{
				jMin = 0;
				jMax = 0;
			}

			// init number of exact angles
			fMaxOrb = 0.0;

			// This scale is applied to every orb; at 1.0 the orbs are used as defined.
			testOrb = 1.0;

			numExactAspects = 0;

			// get new values
			foreach (TAspectDefn aspectDefn in aspectSet.AspectRecsLongitude)
			{
				if (aspectDefn.IsOn)
				{
					id = aspectDefn.AspectID;
					testAngle = aspectDefn.Angle;

					// conjunction and opposition are only included once; all other aspects on both sides
					if (id == TAspectID.Conjunction || id == TAspectID.Opposition)
					{
						// Conjunction and opposition fall on the same longitude at plus and minus
						// their angle (0 and 180), so k takes only the value 1. Other aspects also
						// get the mirror angle, so a trine gives 120 and 240.
						m = 1;
					}
					else
					{
						m = -1;
					}
					n = 1;

					// for each angle from original aspect to +180 and to -180
					for (int k = m; k <= n; k += 2)
					{
						// for each aspectAngleType from Enter to Leave
						for (j = jMin; j <= jMax; j++)
						{
							sa = new TSensitiveAngle();
							switch (j)
							{
								case -2:
									// The sign of j puts the entries with negative j before the
									// exact angle and the entries with positive j after it. Each
									// side uses the orb of the motion that crosses it there.
									sa.orb = System.Math.CopySign(1, j) * testOrb * (aspectDefn.orbForMotionType(TAspMotion.AS_Separating, aspPlanetType, aspChartType));
									sa.enterLeave = TEnterLeaveOrb.EL_LeaveRetro;
									break;
								case -1:
									sa.orb = System.Math.CopySign(1, j) * testOrb * (aspectDefn.orbForMotionType(TAspMotion.AS_Applying, aspPlanetType, aspChartType));
									sa.enterLeave = fASOrbsSame ? TEnterLeaveOrb.EL_EnterDLeaveR : TEnterLeaveOrb.EL_EnterDirect;
									break;
								case 0:
									sa.orb = 0;
									sa.enterLeave = TEnterLeaveOrb.EL_Exact;
									numExactAspects++;
									break;
								case 1:
									sa.orb = System.Math.CopySign(1, j) * testOrb * (aspectDefn.orbForMotionType(TAspMotion.AS_Separating, aspPlanetType, aspChartType));
									sa.enterLeave = fASOrbsSame ? TEnterLeaveOrb.EL_LeaveDEnterR : TEnterLeaveOrb.EL_LeaveDirect;
									break;
								case 2:
									sa.orb = System.Math.CopySign(1, j) * testOrb * (aspectDefn.orbForMotionType(TAspMotion.AS_Applying, aspPlanetType, aspChartType));
									sa.enterLeave = TEnterLeaveOrb.EL_EnterRetro;
									break;
							}

							// force a small orb to make it non-zero if non-exact
							if (j != 0)
							{
								// A zero orb would place an enter or leave entry on the exact
								// longitude; ±0.0001 keeps it on its own side.
								if (sa.orb == 0)
								{
									sa.orb = System.Math.CopySign(1.0, j) * 0.0001;
								}
							}

							// add the angle
							angle1 = AngleMath.mod360(testAngle * k + sa.orb);
							sa.longitude = angle1;
							sa.aspectID = id;
							// This equals the entry's position in anglesUnsorted, which keeps
							// insertion order after sorting.
							sa.indexInUnsortedArray = anglesUnsorted.Count;
							anglesUnsorted.Add(sa);

							// track maximum orb
							absOrb = System.Math.Abs(sa.orb);
							if (absOrb > fMaxOrb)
							{
								fMaxOrb = absOrb;
							}
						}
					}
				}
			}

			sortByLongitude();
		}

		private void sortByLongitude()
		{
			if (anglesUnsorted.Count == 0)
			{
				angles.Clear();
				return;
			}

			var indexed = new List<(TSensitiveAngle angle, int origIndex)>(anglesUnsorted.Count);
			for (int i = 0; i < anglesUnsorted.Count; i++)
			{
				indexed.Add((anglesUnsorted[i], i));
			}

			// Stable sort by longitude, ties broken by original index
			indexed.Sort((x, y) =>
			{
				// List.Sort is not stable, so equal longitudes fall back to insertion order to
				// keep the result repeatable.
				int cmp = System.Math.Abs(x.angle.longitude).CompareTo(System.Math.Abs(y.angle.longitude));
				if (cmp == 0) return x.origIndex.CompareTo(y.origIndex);
				return cmp;
			});

			var sorted = new List<TSensitiveAngle>(indexed.Count);
			foreach (var item in indexed)
			{
				sorted.Add(item.angle);
			}
			// angles is replaced by a new list, so references held to the earlier list are not
			// updated.
			angles = sorted;
		}


		/// <summary>
		/// Returns index of sensitive angle that is last one less than angle.  Could be -1 if no angles less than input angle.
		/// </summary>
		/// <param name="angle">Angle to compare against.</param>
		/// <returns></returns>
		public int prevSensitiveAngle(double angle)
		{
			int i;

			if (angles.Count == 0)
			{
				return -1;
			}

			// start at index of item between 0 and count that's closest.
			{
				// The first guess assumes the angles are spread evenly over 0..360; for example,
				// angle 90 with 24 entries starts at 6. The clamp covers 360 and negatives, and
				// the walk below corrects the guess.
				i = (int)System.Math.Truncate(angle / 360.0 * angles.Count);
				if (i >= angles.Count)
				{
					i = angles.Count - 1;
				}
				if (i < 0)
				{
					i = 0;
				}
			}

			// search from this point down or up until found 
			while (true)
			{
				TSensitiveAngle sa = angles[i];
				// Among ties the walk ends on the last entry that is not above angle. Below the
				// first entry the answer wraps to the last entry.
				if (angle >= sa.longitude)
				{
					// testAngle equals or is greater than i
					if (i == angles.Count - 1)
					{
						// last element in array; return it
						return i;
					}
					else
					{
						// not last element in array
						TSensitiveAngle saNext = angles[i + 1];

						// is it in between i and i+1
						if (angle < saNext.longitude)
						{
							// yes; return i
							return i;
						}
						else
						{
							// no; keep searching forward
							i += 1;
						}
					}
				}
				else
				{
					// testAngle is less than i
					if (i == 0)
					{
						// return last element in array
						return angles.Count - 1;
					}
					else
					{
						i -= 1;
					}
				}
			}
		}


		/// <summary>
		/// Get the index of the next sensitive angle.
		/// </summary>
		/// <param name="angle">The angle to compare to.</param>
		/// <returns>-1 if no angles; otherwise, index of the next sensitive angle after angle input.</returns>
		public int nextSensitiveAngle(double angle)
		{
			// An angle lying exactly on an entry counts that entry as the previous one, so next is
			// the entry after it. Past the last entry, next wraps to 0.
			int i = prevSensitiveAngle(angle);
			if (i < 0)
			{
				return -1;
			}

			// increment with wraparound
			i = (i + 1) % angles.Count;
			return i;
		}


		/// <summary>
		/// Return a list of sensitive angles between two angles.  Handles wraparound correctly.
		/// </summary>
		/// <param name="angle1">The lesser angle to compare to.</param>
		/// <param name="angle2">The greater angle to compare to.</param>
		/// <param name="travelIsRetro">If true, then the angle is traveling clockwise, so the sensitive angles need to be traversed clockwise as well.
		/// Exception: if the angle equals a sensitive angle, then the enter and leave angles will both be included, and one will either be ignored or also added; depends upon tolerances.</param>
		/// <returns></returns>
		public List<TSensitiveAngle> sensitiveAnglesBetweenAngle1(double angle1, double angle2, bool travelIsRetro)
		{
			var angles12 = new List<TSensitiveAngle>();
			if (angles.Count == 0)
			{
				return angles12;
			}

			// from angle1, walk forwards (or backwards if retro) collecting sensitive angles until we reach angle2
			int startAngle = travelIsRetro ? prevSensitiveAngle(angle1) : nextSensitiveAngle(angle1);
			if (startAngle < 0)
			{
				return angles12;
			}

			int ptrAngle = startAngle;

			// need to check for Enter, Exact, and Leave conditions all
			do
			{
				var sa = angles[ptrAngle];

				// if inside arc then add it
				if (!AngleMath.InsideShortArc(sa.longitude, angle1, angle2))
				{
					break;
				}
				angles12.Add(sa);

				// increment ptr
				if (!travelIsRetro)
				{
					ptrAngle = (ptrAngle + 1) % angles.Count;
				}
				else
				{
					ptrAngle--;
					if (ptrAngle < 0)
					{
						ptrAngle += angles.Count;
					}
				}
			} while (ptrAngle != startAngle);

			// return list
			return angles12;
		}


		/// <summary>
		/// Return the first index of an exact angle stepping from the start angle
		/// </summary>
		/// <param name="startAngle">Start angle index.</param>
		/// <param name="stepDirn">If positive, step in direction of crescent motion.  If negative, step in direction of retro motion.</param>
		/// <param name="testAngle">The angle to start stepping from.  Will step to the first exact angle, and return -1 if none found.</param>
		/// <returns></returns>
		public int nextExactAngle(int startAngle, int stepDirn, double testAngle)
		{
			// if the set of sensitive angles is empty, return none
			if (angles.Count < 1)
			{
				return -1;
			}

			// if startAngle is -1, just return -1
			if (startAngle < 0 || startAngle >= angles.Count)
			{
				return -1;
			}

			double orb;

			// for each angle, starting at stepDirn from startAngle,
			// go until we exhaust max orb, or until we find an exact angle type
			int idx = startAngle;
			do
			{
				// idx moves by one per step, so a single add or subtract keeps it in range.
				if (idx < 0) 
				{
					idx += angles.Count;
				}
				if (idx >= angles.Count)
				{
					idx -= angles.Count;
				}

				var saTest = angles[idx];

				// This is the signed distance ahead in the step direction; for example, testAngle
				// 100 and an entry at 97 give 3 when stepping retro. The start index is tested
				// first, so the search ends at once unless that entry lies ahead within fMaxOrb.
				orb = AngleMath.range180(System.Math.CopySign(1, stepDirn) * (saTest.longitude - testAngle));
				if (orb > 0 && orb < fMaxOrb)
				{
					if (saTest.enterLeave == TEnterLeaveOrb.EL_Exact)
					{
						// return index (note that idx will always be in range at this point)
						return idx;
					}
				}
				else
				{
					break;
				}

				// CopySign(1, 0) is 1, so a zero stepDirn steps forward.
				idx += (int)System.Math.CopySign(1, stepDirn);

			} while (idx != startAngle);  // wraparound OK; allow fMaxOrb to control

			return -1;
		}


		/// <summary>
		/// Return whether input angle is within orb of the exact angle specified.
		/// </summary>
		/// <param name="thisAngle">Angle to compare.</param>
		/// <param name="angleIsIncreasing">Whether the angle is increasing (direct) or decreasing (retro).</param>
		/// <param name="exactAngleID">Index of exact angle to compare against.</param>
		/// <returns></returns>
		public TSensitiveAngleFound angleIsInOrb(double thisAngle, bool angleIsIncreasing, int exactAngleID)
		{ 
			int nSEAngles;
			TSensitiveAngleFound retVal;
			double orb;

			retVal = new TSensitiveAngleFound();
			retVal.found = false;


			// check for no angles
			if (exactAngleID < 0 || angles.Count == 0)
			{
				return retVal;
			}

			nSEAngles = angles.Count;

			// find if between flanking angles
			if (fASOrbsSame) // shortcut
			{
				// With equal orbs, the entries at ±1 in sorted order are taken as the enter and
				// leave pair around the exact angle, whatever the motion.
				var sa2 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, -1)];
				var sa3 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, +1)];
				if (AngleMath.InsideShortArc(thisAngle, sa2.longitude, sa3.longitude))
				{
					retVal.found = true;
				}
			}
			else if (angleIsIncreasing) // angle is increasing; check below shortcut check
			{
				// Direct motion uses the direct pair made with j = -1 and 1.
				var sa2 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, -1)];
				var sa3 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, +1)];
				if (AngleMath.InsideShortArc(thisAngle, sa2.longitude, sa3.longitude))
				{
					retVal.found = true;
				}
			}
			else // angle is decreasing; check below shortcut check
			{
				// Decreasing motion uses ±2, the retro entries made with j = -2 and 2. The ±1 and
				// ±2 offsets hold only while an aspect's entries stay adjacent after sorting.
				var sa2 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, -2)];
				var sa3 = angles[AngleMath.modIncrement(exactAngleID, nSEAngles, +2)];
				if (AngleMath.InsideShortArc(thisAngle, sa2.longitude, sa3.longitude))
				{
					retVal.found = true;
				}
			}

			// calc orb if found
			if (retVal.found)
			{
				var saEx = angles[exactAngleID];
				orb = AngleMath.range180(thisAngle - saEx.longitude);
				retVal.orb = orb;
				// calc motion dependent upon angle orb and motion of point
				retVal.aspMotion = (orb >= 0) ^ angleIsIncreasing ? TAspMotion.AS_Applying : TAspMotion.AS_Separating;
			}

			return retVal;
		}
	}
}
