using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

namespace RalreVia.Common.ChartFiles
{
    public class TSF6ChartCollection
    {
        public SFChartFileType OriginalVerInt { get; set; }

        public const string kSolarFireChartsExt = "SFcht";
        public string OriginalFileName { get; set; } = "";
        public bool HasBeenEdited { get; set; }
        public bool IsOpened { get; set; }
        public System.DateTime? fileChangeDate { get; set; }

        public TSF6ChartCollection()
        {
            IsOpened = true;    // will be open at the start
        }

        public static TSF6ChartCollection? FromFileHeaderOnly(string filename)
        {
            // No point in getting Charts[] - we only need the header
            // Used for Preferences

            var newCCol = new TSF6ChartCollection
            {
                OriginalFileName = filename,
                HasBeenEdited = false,
                IsOpened = true      //  unknown status
            };

            // read data item
            byte[]? byteArray = null;
            try
            {
                byteArray = File.ReadAllBytes(filename);
                newCCol.fileChangeDate = File.GetLastWriteTimeUtc(filename);
            }
            catch (SystemException)
            {
            }

            // from setFromArray 
            newCCol.Header = SF6ChartHeader.fromData(byteArray, offset: 0);
            return newCCol;
        }


        public   static TSF6ChartCollection? FromFile(string filename)
        {
            return new TSF6ChartCollection().initFromFile(filename);
        }
        public TSF6ChartCollection initFromFile(string filename)
        {
            // create empty Chart Collection Item and return it

            OriginalFileName = filename;

            // read data item
            byte[]? byteArray = null;
            try
            {
                byteArray = File.ReadAllBytes(filename);
                fileChangeDate = File.GetLastWriteTimeUtc(filename);
            }
            catch (SystemException)
            {
            }
           
            // A failed read passes null here, which yields an empty collection rather than an
            // exception.
            setFromData(byteArray);
            return (this);
        }

        public void setFromData(byte[]? data)
        {
            HasBeenEdited = false;
            IsOpened = true;
            // read header 86 bytes;
            Header = SF6ChartHeader.fromData(data, offset: 0);

            // read all chart as TSF6Chart charts
            SF6Charts = new List<TSF6Chart>();
            // The header is parsed and the chart list emptied before this check, so null or short
            // data still leaves a header and an empty list of charts.
            if (data == null || data.Length < 86) return;


            // Stop reading when the data runs out, even if the header claims more charts
            int currentIndex = 86; // pos after header
            int chartsActuallyRead = 0;

            for (int i = 0; i < Header.NumCharts; i++)
            {
                try
                {
                    if (currentIndex >= data.Length) break;

                    TSF6Chart aChart = TSF6Chart.fromData(data, currentIndex);
                    currentIndex = currentIndex + aChart.dataLength;

                    // A chart whose stated length runs past the end of the data is not kept.
                    if (currentIndex > data.Length) break; // not enough data for next chart

                    SF6Charts.Add((aChart));
                    chartsActuallyRead++;

                    if (currentIndex == data.Length) break;		// don't overrun !
                }
                catch
                {
                    break; // Exit loop on any error
                }
            }

            // Fix up header NumCharts if it doesn't match what we actually read (it should, but if it doesn't we need to fix it)
            if (chartsActuallyRead != Header.NumCharts)
            {
                // NumCharts is made to match the charts kept, e.g. a header claiming 5 charts over
                // data holding 3 whole charts and part of a fourth ends with NumCharts 3, so
                // toData writes a consistent count.
                Header.NumCharts = chartsActuallyRead;
            }

        }

        public byte[] toData()
        {
            // NumCharts is taken from the list before the header is written, so the header always
            // matches the charts that follow it.
            List<byte> array = new List<byte>();
            // output header 
            Header.NumCharts = SF6Charts.Count;
            array.AddRange(Header.toData());

            // loop through each of the charts, add data to array
            foreach (TSF6Chart ch in SF6Charts)
            {
                array.AddRange(ch.toData());
            }

            // return the array
            return array.ToArray();
        }

        public bool writeToFile(string filename)
        {

            try
            {
                byte[] theData = this.toData();

                // Write to temp file first then replace to avoid overwriting existing file with potentially corrupt data (e.g. if write fails halfway through)
                var tempFilename = filename + ".tmp";
                // The target file is only touched once the temp file is fully written; if writing
                // fails, the old file stays as it was.
                File.WriteAllBytes(tempFilename, theData);

                if (File.Exists(filename))
                {
                    // A null backup name means no backup copy of the replaced file is kept.
                    File.Replace(tempFilename, filename, null); // Atomic replace
                }
                else
                {
                    File.Move(tempFilename, filename); // Atomic move if destination does not exist
                }

                fileChangeDate = File.GetLastWriteTimeUtc(filename);

                // Only cleared after the file is in place; any failure returns false with the
                // edited flag unchanged.
                this.HasBeenEdited = false;

            }
            catch (SystemException)
            {
                return false;
            }
            return (true);
        }

        public  int mergeChartsFromCollection(TSF6ChartCollection collection )
        {
            int foundCount = 0;
            var originalChartCount = SF6Charts.Count;
            //  loop through each of the charts from the passed Chart Collection
            for (int i = 0; i < collection.SF6Charts.Count; i++ ) 
            {
                // add the ii(th) chart to DB
                var newChart = collection.SF6Charts[i]; 

                //  loop throught ours - if they are the same do not try and import
                var found = false;
                // Only charts present before the merge are compared, so charts added earlier in
                // this loop are not checked against later incoming ones.
                for (int j = 0;  j < originalChartCount; j++ ) 
                {
                    // compare the charts
                    var dbChart = SF6Charts[j]; 
                    if (newChart.isEqual(dbChart)) 
                    {   
                        found = true;   
                        // found match - break out of loop
                        break; 
                    }
                }

                //  if no match found add it
                if (!found) 
                { 
                    //  add the chart to the current collection
                    SF6Charts.Add((newChart));
                    this.Header.NumCharts = SF6Charts.Count;
                    this.HasBeenEdited = true;  // has been mutated
                    foundCount++;
                }
            }

            // Returns how many charts were added; zero leaves HasBeenEdited unchanged.
            return foundCount;
        }

        public List<TSF6Chart> SF6Charts { get; set; } = new List<TSF6Chart>();
        public SF6ChartHeader Header { get; set; } = new SF6ChartHeader();
        
        public const string kSolarFireAspectFileExt = "asp";

        /// <summary>
        /// Returns null and leaves fileChangeDate unchanged when the file is missing or cannot be
        /// read.
        /// </summary>
        public DateTime? updateFileChangeDate()
        {
            // File sat may have been changed - update accordingly
            try
            {
                if (System.IO.File.Exists(OriginalFileName))
                {
                    var t = System.IO.File.GetLastWriteTimeUtc(OriginalFileName);
                    fileChangeDate = t;
                    return (t);
                }
                else return null;
            }
            catch (SystemException)
            {
                return null;
            }
 
        }
    }

}
