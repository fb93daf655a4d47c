/*
 * Computes and holds a body's speculum values for a given RAMC and geographic latitude: meridian
 * distance, oblique ascension and descension, day and night semi-arcs, and a position on the
 * diurnal arc. getSpeculumForRAMC fills one instance from right ascension and declination and
 * stores the LF factor. RAForPAF iterates from PAF, LF and a new RAMC to find a right ascension.
 */
namespace RalreVia.Common.Planets {
/// <summary>
/// Port of: TPointSpeculum = class(TLocationEquatorial)
/// </summary>


			using System;


			public class TPointSpeculum
			{
				public double rightAscension {get;set;}

				public double declination {get;set;}

				public double ObliqueAscension {get;set;}

				public double ObliqueDescension {get;set;}

				public double DaySemiArc {get;set;}

				public double NightSemiArc {get;set;}

				public double MeridianDistance {get;set;}

				public double DiurnalArc {get;set;}

				public bool CrossesHorizon {get;set;}

				public double LF {get;set;}

				/// <summary>
				/// Port of: TObject TPointSpeculum.Clone();
				/// </summary>
				public TPointSpeculum Clone()
				{
					TPointSpeculum result = new TPointSpeculum();
					result.rightAscension = rightAscension;
					result.declination = declination;
					result.ObliqueAscension = ObliqueAscension;
					result.ObliqueDescension = ObliqueDescension;
					result.DaySemiArc = DaySemiArc;
					result.NightSemiArc = NightSemiArc;
					result.MeridianDistance = MeridianDistance;
					result.DiurnalArc = DiurnalArc;
					result.CrossesHorizon = CrossesHorizon;
					return result;
				}

				/// <summary>
				/// Port of: TPointSpeculum TPointSpeculum.getSpeculumForRAMC(Double RAMC, Double RA, Double Decl);
				/// </summary>
				public static TPointSpeculum getSpeculumForRAMC(double RAMC, double Latitude, double RA, double Decl)
				{
					TPointSpeculum mySpec =  new TPointSpeculum();
					mySpec.rightAscension = RA;
					mySpec.declination = Decl;
					mySpec.MeridianDistance = AngleMath.range180(RA-RAMC);

					double fabsLat = Math.Abs(Latitude);
					// Latitude is clamped to ±89.99 so that the tangent below stays finite; for
					// example, -90 becomes -89.99.
					if (fabsLat > 89.99)
					{
						if (Latitude < 0.0)
							Latitude = -89.99;
						else
							Latitude = 89.99;
					}
					double Lat = Math.Tan(Latitude*Math.PI/180.0);
					// LF is tan(declination)·tan(latitude); for declination 20 and latitude 50
					// this is about 0.364·1.192 ≈ 0.434.
					double LF = Math.Tan(Decl*Math.PI/180.0) * Lat;
					mySpec.LF = LF;
					double temp;
					// When |LF| is 1 or more there is no ascensional difference, so temp becomes
					// NaN and the next branch handles the case without taking the square root of a
					// negative number.
					if (1.0 - LF*LF <= 0.0)
					{
						temp = Double.NaN;
					}
					else
					{
						// This equals asin(LF) in degrees; LF 0.434 gives about 25.7.
						temp = (Math.Atan2(LF, Math.Sqrt(1.0 - LF*LF)))*180.0/Math.PI;
					}
					if (Double.IsNaN(temp))
					{
						mySpec.CrossesHorizon = false;
						// With no horizon crossing, the whole circle is night (day semi-arc 0)
						// when |latitude − declination| exceeds 90, and the whole circle is day
						// otherwise.
						if ((Math.Abs(Latitude - Decl)) > 90.0)  
						{
							mySpec.DaySemiArc = 0.0;
							mySpec.NightSemiArc = 180.0;
						}
						else
						{
							mySpec.DaySemiArc = 180.0;
							mySpec.NightSemiArc = 0.0;
						}
						mySpec.ObliqueAscension = 0.0;
						mySpec.ObliqueDescension = 0.0;
					}
					else
            {
						mySpec.CrossesHorizon = true;
						mySpec.ObliqueAscension = AngleMath.mod360(RA - temp);
						mySpec.ObliqueDescension = AngleMath.mod360(RA + temp);
						// The day semi-arc is 90 plus the ascensional difference, so 25.7 gives
						// 115.7, leaving a night semi-arc of 64.3.
						mySpec.DaySemiArc = temp + 90.0;
						mySpec.NightSemiArc = 180.0 - mySpec.DaySemiArc;
          }

					// Beyond ±DaySemiArc from the meridian the body lies in the night half, so its
					// distance is taken from the opposite meridian (180 added) and scaled by the
					// night semi-arc.
					if ((mySpec.MeridianDistance > mySpec.DaySemiArc) || (mySpec.MeridianDistance < -mySpec.DaySemiArc))
					{
						double placidMD = AngleMath.range180(RA - RAMC + 180);
						mySpec.DiurnalArc = 90.0 + placidMD/mySpec.NightSemiArc * 90.0;
					}
					else
          {
						// In the day half, a meridian distance from -DaySemiArc to +DaySemiArc
						// maps onto 180 to 360; for example, 0 gives 270, which the next step
						// turns into 90.
						mySpec.DiurnalArc = 270.0 + mySpec.MeridianDistance/mySpec.DaySemiArc * 90.0;
					}
					mySpec.DiurnalArc = 360.0 - mySpec.DiurnalArc;

					return mySpec;
				}


				/// <summary>
				/// Port of: Double TPointSpeculum.RAForPAF(Double PAF, Double LF, Double newRAMC);
				/// </summary>
				public static double RAForPAF(double PAF, double LF, double newRAMC)
				{
					double d = 0.0;

					// This is a fixed-point iteration of at most 100 steps from d = 0, where each
					// step sets d to newRAMC + PAF·(90 + asin(sin d·LF)). It stops once the change
					// is below 1e-10; without convergence, the 100th estimate is returned.
					for (int iter = 1; iter <= 100; iter++)
					{
						double neuesAS = Math.Asin(Math.Sin(d*Math.PI/180.0) * LF)*180.0/Math.PI;
						double eachdeg = 90.0 + neuesAS;
						double diff = newRAMC + PAF*eachdeg - d;

						d = d + diff;
						if (Math.Abs(diff) < 0.0000000001) break; /* Konvergenz erreicht */

					}

					return d;
				}
			}

}
