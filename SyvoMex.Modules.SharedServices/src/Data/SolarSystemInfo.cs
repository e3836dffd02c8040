/*
 * Typed data set of the planets' orbital elements that AstroCalcService reads (one row per body in
 * the table "Object": the J2000 value of each element and its change per Julian century, plus the
 * extra mean anomaly terms b, c, s, f). The data come from the XML resource
 * Properties/SolarSystemInfo.xml, read with ReadXml into the schema built here.
 */
using System;
using System.Data;

namespace SyvoMex.Common.Infrastructure.Data
{
    /// <summary>
    /// A DataSet subclass that builds its one-table schema in code rather than from a designer
    /// file; the constructor leaves the table empty until rows are added or read from XML.
    /// </summary>
    public class SolarSystemInfo : DataSet
    {
        public SolarSystemInfo()
        {
            DataSetName = "SolarSystemInfo";
            // The table is added under the name it gives itself, "Object", which is also the key
            // the Object property looks it up by; if the two names differ, the property returns
            // null.
            Tables.Add(new ObjectDataTable());
        }

        public ObjectDataTable Object => (ObjectDataTable)Tables["Object"];

        public class ObjectDataTable : TypedTableBase<ObjectRow>
        {
            /// <summary>
            /// Gives the column order after Name: each element is followed by its change per
            /// century, and the four mean anomaly terms come last; the constructor adds the columns
            /// in exactly this order.
            /// </summary>
            internal static readonly string[] DoubleColumnNames =
            {
                "SemiMajorAxis", "SemiMajorAxisCenturyAdjustment",
                "Eccentricity", "EccentricityCenturyAdjustment",
                "Inclination", "InclinationCenturyAdjustment",
                "MeanLongitude", "MeanLongitudeCenturyAdjustment",
                "PerihelionLongitude", "PerihelionLongitudeCenturyAdjustment",
                "NodeLongitude", "NodeLongitudeCenturyAdjustment",
                "MeanAnomalyCoefficientB", "MeanAnomalyCoefficientC",
                "MeanAnomalyCoefficientF", "MeanAnomalyCoefficientS"
            };

            public ObjectDataTable()
            {
                TableName = "Object";
                // Name has no default value, so a row left without one holds DBNull, and reading
                // ObjectRow.Name then throws InvalidCastException.
                Columns.Add("Name", typeof(string));
                foreach (var columnName in DoubleColumnNames)
                {
                    // With a default of 0, a double column that gets no value when a row is
                    // created holds 0 rather than DBNull, so the double casts in ObjectRow succeed
                    // for it.
                    Columns.Add(new DataColumn(columnName, typeof(double)) { DefaultValue = 0d });
                }
            }

            /// <summary>
            /// GetRowType and NewRowFromBuilder make the table create ObjectRow instances instead
            /// of plain DataRow ones; rows read from XML need this for the typed accessors, and the
            /// typed enumeration of TypedTableBase casts each row to ObjectRow.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ObjectRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ObjectRow(builder);
            }

            protected override DataTable CreateInstance()
            {
                // Clone and Copy build their new table through this method, so copies stay an
                // ObjectDataTable with the same columns.
                return new ObjectDataTable();
            }
        }

        public class ObjectRow : DataRow
        {
            /// <summary>
            /// Rows are made by the table through NewRowFromBuilder, since a DataRowBuilder comes
            /// only from the table.
            /// </summary>
            internal ObjectRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Name => (string)this["Name"];
            /// <summary>
            /// Each accessor reads the row's current value by column name and unboxes it; a DBNull
            /// stored in the column would throw InvalidCastException here.
            /// </summary>
            public double SemiMajorAxis => (double)this["SemiMajorAxis"];
            public double SemiMajorAxisCenturyAdjustment => (double)this["SemiMajorAxisCenturyAdjustment"];
            public double Eccentricity => (double)this["Eccentricity"];
            public double EccentricityCenturyAdjustment => (double)this["EccentricityCenturyAdjustment"];
            public double Inclination => (double)this["Inclination"];
            public double InclinationCenturyAdjustment => (double)this["InclinationCenturyAdjustment"];
            public double MeanLongitude => (double)this["MeanLongitude"];
            public double MeanLongitudeCenturyAdjustment => (double)this["MeanLongitudeCenturyAdjustment"];
            public double PerihelionLongitude => (double)this["PerihelionLongitude"];
            public double PerihelionLongitudeCenturyAdjustment => (double)this["PerihelionLongitudeCenturyAdjustment"];
            public double NodeLongitude => (double)this["NodeLongitude"];
            public double NodeLongitudeCenturyAdjustment => (double)this["NodeLongitudeCenturyAdjustment"];
            public double MeanAnomalyCoefficientB => (double)this["MeanAnomalyCoefficientB"];
            public double MeanAnomalyCoefficientC => (double)this["MeanAnomalyCoefficientC"];
            public double MeanAnomalyCoefficientF => (double)this["MeanAnomalyCoefficientF"];
            public double MeanAnomalyCoefficientS => (double)this["MeanAnomalyCoefficientS"];
        }
    }
}
