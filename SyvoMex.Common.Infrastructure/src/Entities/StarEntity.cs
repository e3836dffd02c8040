/*
 * Stores a catalogued star's names, brightness and position at a reference epoch, and projects
 * that position to another date by applying its annual proper motion linearly over the elapsed
 * days. Every value except the epoch is fixed by the constructor.
 */
using System;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public class StarEntity
    {
        public StarEntity(string name, string commonName,
                double apparentMagnitude, double raDecimalDegrees, double decDecimalDegrees, double annualProperMotionRa, double annualProperMotionDec, DateTime epoche)
        {
            Name = name;
            CommonName = commonName;
            ApparentMagnitude = apparentMagnitude;
            RaDecimalDegrees = raDecimalDegrees;
            DecDecimalDegrees = decDecimalDegrees;
            AnnualProperMotionRa = annualProperMotionRa;
            AnnualProperMotionDec = annualProperMotionDec;
            Epoche = epoche;
        }

        public string Name
        {
            get;
        }


        public string CommonName
        {
            get;
        }

        /// <summary>
        /// Falls back to the catalogue Name when CommonName is null, empty or whitespace.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CommonName))
                {
                    return Name;
                }
                return CommonName;
            }
        }

        public double ApparentMagnitude
        {
            get;
        }

        public double RaDecimalDegrees
        {
            get;
        }

        public double DecDecimalDegrees
        {
            get;
        }

        public double AnnualProperMotionRa
        {
            get;
        }

        public double AnnualProperMotionDec
        {
            get;
        }

        /// <summary>
        /// This is the only settable member, so the reference date for the projections can be moved
        /// after construction.
        /// </summary>
        public DateTime Epoche
        {
            get;
            set;
        }

        public double GetRaForDate(DateTime targetDate)
        {      
            
            TimeSpan difference = targetDate - Epoche;
            // Elapsed days times annual motion, divided by 3600 and by a 365-day year; e.g. 730
            // days at 1.0 adds 730 * 1 / 3600 / 365 ≈ 0.000556 degrees. A date before the epoch
            // gives a negative shift.
            return RaDecimalDegrees + ((difference.TotalDays* AnnualProperMotionRa) / 3600 /365);
        }

       

        public double GetDecForDate(DateTime targetDate)
        {
            TimeSpan difference = targetDate - Epoche;
            // Applies the same linear projection as GetRaForDate to declination.
            return DecDecimalDegrees + ((difference.TotalDays* AnnualProperMotionDec) / 3600 /365);
        }

    }
}
