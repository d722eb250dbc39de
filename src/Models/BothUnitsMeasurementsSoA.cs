/*
 * Stores two heads' readings, suffixed M and S, as parallel column arrays, with one column per
 * quantity per head. Allocate must run before anything else: until then the counts report zero and
 * every mutator and query returns early or yields null. Rows are appended either one step at a
 * time or in batches from numbered data packages, and packId rejects packages older than the last
 * accepted one. Every append, removal or clear drops both RMSEStatuses arrays, because they are
 * index-aligned with the rows and would no longer match. Per-head views, a paired list and
 * filtered copies are all derived from the same columns.
 */
using System;
using System.Collections.Generic;
using API.SaveSystem;
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace Models
{
    public class BothUnitsMeasurementsSoA
    {
        /// <summary>
        /// Upper bound applied to EstimatedLength in Allocate and to the requested capacity of
        /// filtered copies.
        /// </summary>
        private const int MAX_LENGTH = 10000;

        /// <summary>
        /// For each suffix, index i in the Statuses, Cos, Sin, LaserValues and Distance columns
        /// describes the same reading; the M and S columns grow independently and can differ in
        /// length.
        /// </summary>
        public VLArray<API.UnitCommands.MeasureStatus> StatusesS;
        public VLArray<API.UnitCommands.MeasureStatus> StatusesM;
        public VLArray<double> CosS;
        public VLArray<double> CosM;
        public VLArray<double> SinS;
        public VLArray<double> SinM;
        public VLArray<double> LaserValuesS;
        public VLArray<double> LaserValuesM;
        public VLArray<double> DistanceS;
        public VLArray<double> DistanceM;
        /// <summary>
        /// Aligned by index with the rows of the same suffix and reset to null on every append,
        /// removal or clear, so readers must treat null as not yet computed.
        /// </summary>
        public RMSEStatus[] RMSEStatusesS;
        public RMSEStatus[] RMSEStatusesM;
        public double RMSESigmaM;
        public double RMSESigmaS;
        public double RawRMSESigmaM;
        public double RawRMSESigmaS;
        /// <summary>
        /// Capacity requested by the next Allocate; capped there at MAX_LENGTH and replaced by
        /// Clear.
        /// </summary>
        public short EstimatedLength;
        private bool _isAllocated = false;
        public bool HasDistanceData { get; private set; }
        /// <summary>
        /// Highest package id accepted by AddFinalMeasureDataPackage; it is zero after a
        /// reallocation or Clear, so the next package is accepted.
        /// </summary>
        private uint packId;

        /// <summary>
        /// The Cos columns stand for each head's row count. Example: 7 M rows and 4 S rows give
        /// Count 7 and MinCount 4.
        /// </summary>
        public int Count => _isAllocated ? Math.Max(CosS.Count, CosM.Count) : 0;
        public int MinCount => _isAllocated ? Math.Min(CosS.Count, CosM.Count) : 0;
        public int CountM => _isAllocated ? CosM.Count : 0;
        public int CountS => _isAllocated ? CosS.Count : 0;

        /// <summary>
        /// Marks the store usable even when it keeps the old arrays: if the current Cos column
        /// already has more capacity than requested, the columns, their contents, packId and the
        /// RMSE fields stay as they are. Otherwise every column is recreated with the requested
        /// capacity, and the derived values and HasDistanceData are reset.
        /// </summary>
        public void Allocate()
        {
            _isAllocated = true;

            if (EstimatedLength > MAX_LENGTH)
                EstimatedLength = MAX_LENGTH;

            // Strictly less: a request equal to the current capacity still reallocates.
            if (CosS != null && EstimatedLength < CosS.Capacity)
                return;

            packId = 0;
            StatusesS = new VLArray<API.UnitCommands.MeasureStatus>(EstimatedLength);
            StatusesM = new VLArray<API.UnitCommands.MeasureStatus>(EstimatedLength);
            CosS = new VLArray<double>(EstimatedLength);
            CosM = new VLArray<double>(EstimatedLength);
            SinS = new VLArray<double>(EstimatedLength);
            SinM = new VLArray<double>(EstimatedLength);
            LaserValuesS = new VLArray<double>(EstimatedLength);
            LaserValuesM = new VLArray<double>(EstimatedLength);
            DistanceS = new VLArray<double>(EstimatedLength);
            DistanceM = new VLArray<double>(EstimatedLength);
            RMSEStatusesS = null;
            RMSEStatusesM = null;
            RMSESigmaM = 0;
            RMSESigmaS = 0;
            RawRMSESigmaM = 0;
            RawRMSESigmaS = 0;
            HasDistanceData = false;
        }

        /// <summary>
        /// Empties every column in place, keeping the arrays, and stores the new estimate for a
        /// later Allocate; HasDistanceData is left unchanged. Does nothing before Allocate.
        /// </summary>
        public void Clear(short estimatedLength = 0)
        {
            if (!_isAllocated)
                return;
            EstimatedLength = estimatedLength;
            packId = 0;
            CosS.Clear();
            CosM.Clear();
            SinS.Clear();
            SinM.Clear();
            StatusesS.Clear();
            StatusesM.Clear();
            LaserValuesS.Clear();
            LaserValuesM.Clear();
            DistanceS.Clear();
            DistanceM.Clear();
            RMSEStatusesS = null;
            RMSEStatusesM = null;
            RMSESigmaM = 0;
            RMSESigmaS = 0;
            RawRMSESigmaM = 0;
            RawRMSESigmaS = 0;
        }

        /// <summary>
        /// Removes the final row from all ten columns at once, even when one head is longer than
        /// the other.
        /// </summary>
        public void RemoveLast()
        {
            if (!_isAllocated)
                return;
            CosS.RemoveLast();
            CosM.RemoveLast();
            SinS.RemoveLast();
            SinM.RemoveLast();
            StatusesS.RemoveLast();
            StatusesM.RemoveLast();
            LaserValuesS.RemoveLast();
            LaserValuesM.RemoveLast();
            DistanceS.RemoveLast();
            DistanceM.RemoveLast();
            RMSEStatusesS = null;
            RMSEStatusesM = null;
        }

        /// <summary>
        /// Appends up to receivedMeasures.Item1 readings from packM to the M columns and up to
        /// Item2 from packS to the S columns; each Data must hold at least that many entries. Only
        /// a pack whose PackageId equals the new highest id is copied. Example: with packId 3, ids
        /// M 4 and S 3 move packId to 4 and append only M rows; ids 2 and 2 are ignored; ids 4 and
        /// 4 append both.
        /// </summary>
        public void AddFinalMeasureDataPackage(
            API.UnitCommands.FinalMeasureDataPackage packM,
            API.UnitCommands.FinalMeasureDataPackage packS,
            (int, int) receivedMeasures,
            bool hasDistanceData
        )
        {
            if (packId == 0 && !_isAllocated)
                return;

            // A package is rejected only when both ids are older than the stored one; a single
            // equal or newer id is enough to proceed.
            if (packId > packM.PackageId && packId > packS.PackageId)
                return;

            RMSEStatusesS = null;
            RMSEStatusesM = null;
            packId = Math.Max(packM.PackageId, packS.PackageId);

            // One loop covers both heads, and each head stops at its own received count.
            for (int i = 0, count = Math.Max(receivedMeasures.Item1, receivedMeasures.Item2); i < count; i++)
            {
                if (i < receivedMeasures.Item1 && packM.Data.Count != 0 && packId == packM.PackageId)
                {
                    StatusesM.Add(packM.Data[i].Status);
                    CosM.Add(packM.Data[i].X);
                    SinM.Add(packM.Data[i].Y);
                    // Center is divided by 1000 before it is stored; AddMeasurementStep stores
                    // laser values exactly as passed.
                    LaserValuesM.Add(packM.Data[i].Center / 1000.0);
                    // Storing zero when distance data is absent keeps the Distance column aligned
                    // with the other columns.
                    DistanceM.Add(hasDistanceData ? packM.Data[i].Distance : 0);
                }

                if (i < receivedMeasures.Item2 && packS.Data.Count != 0 && packId == packS.PackageId)
                {
                    StatusesS.Add(packS.Data[i].Status);
                    CosS.Add(packS.Data[i].X);
                    SinS.Add(packS.Data[i].Y);
                    LaserValuesS.Add(packS.Data[i].Center / 1000.0);
                    DistanceS.Add(hasDistanceData ? packS.Data[i].Distance : 0);
                }
            }

            // Sticky: once any batch carried distance data, the flag stays set until Allocate
            // reallocates or RestoreDistanceDataAvailability overwrites it.
            HasDistanceData |= hasDistanceData;
        }

        /// <summary>
        /// Appends exactly one row to each head, so heads of equal length stay equal.
        /// </summary>
        public void AddMeasurementStep(
            double cosM,
            double cosS,
            double sinM,
            double sinS,
            double laserValueM,
            double laserValueS,
            API.UnitCommands.MeasureStatus statusM,
            API.UnitCommands.MeasureStatus statusS,
            double distanceM = 0,
            double distanceS = 0,
            bool hasDistanceData = false
        )
        {
            if (!_isAllocated)
                return;

            RMSEStatusesS = null;
            RMSEStatusesM = null;

            StatusesS.Add(statusS);
            StatusesM.Add(statusM);
            CosS.Add(cosS);
            CosM.Add(cosM);
            SinS.Add(sinS);
            SinM.Add(sinM);
            LaserValuesS.Add(laserValueS);
            LaserValuesM.Add(laserValueM);
            DistanceS.Add(distanceS);
            DistanceM.Add(distanceM);
            HasDistanceData |= hasDistanceData;
        }

        /// <summary>
        /// Without a reallocation, this is the only way to clear the flag, for example after
        /// restoring saved data.
        /// </summary>
        public void RestoreDistanceDataAvailability(bool hasDistanceData)
        {
            HasDistanceData = hasDistanceData;
        }

        /// <summary>
        /// The returned view holds the same column objects as this store, so rows added through
        /// either side are seen by both. The RMSE array and sigma are copied as they are at call
        /// time, so later resets here do not reach the view. Vlm maps to the M columns and Vls to
        /// the S columns; Both throws, and so does any unlisted device type through the switch
        /// expression.
        /// </summary>
        public UnitMeasurementsSoA GetUnitMeasurementsRef(TelmeZaDevice device)
        {
            if (!_isAllocated)
                return null;

            return device.Type switch
            {
                VlDeviceType.Vlm
                    => new UnitMeasurementsSoA
                    {
                        Device = device,
                        Statuses = StatusesM,
                        RMSEStatuses = RMSEStatusesM,
                        Cos = CosM,
                        Sin = SinM,
                        LaserValues = LaserValuesM,
                        Distance = DistanceM,
                        RMSESigma = RMSESigmaM,
                    },
                VlDeviceType.Vls
                    => new UnitMeasurementsSoA
                    {
                        Device = device,
                        Statuses = StatusesS,
                        RMSEStatuses = RMSEStatusesS,
                        Cos = CosS,
                        Sin = SinS,
                        LaserValues = LaserValuesS,
                        Distance = DistanceS,
                        RMSESigma = RMSESigmaS,
                    },
                VlDeviceType.Both
                    => throw new NotSupportedException(),
            };
        }

        /// <summary>
        /// Iterates to MinCount, the shorter head, so readings past it on the longer head are left
        /// out. Cos and Sin are truncated to int.
        /// </summary>
        public List<(UnitMeasurement m, UnitMeasurement s)> ToAoS()
        {
            // Before Allocate, MinCount is zero, so the list is empty. Statuses and Distance are
            // not carried into the pairs.
            List<(UnitMeasurement m, UnitMeasurement s)> result = new(MinCount);

            for (int i = 0; i < MinCount; i++)
            {
                UnitMeasurement um = new()
                {
                    Cos = (int)CosM[i],
                    Sin = (int)SinM[i],
                    LaserValue = LaserValuesM[i]
                };

                UnitMeasurement us = new()
                {
                    Cos = (int)CosS[i],
                    Sin = (int)SinS[i],
                    LaserValue = LaserValuesS[i]
                };

                result.Add((um, us));
            }

            return result;
        }

        /// <summary>
        /// Returns null before Allocate, and returns this same instance rather than a copy when no
        /// predicate is given. The predicate receives row index i and applies to both heads at
        /// once, so an excluded index drops that row from each head that has it. Example: 5 M rows,
        /// 3 S rows and index 1 excluded leave M rows 0,2,3,4 and S rows 0,2. The predicate is
        /// called again for the RMSE arrays, so it must give the same answer for the same index.
        /// </summary>
        public BothUnitsMeasurementsSoA CreateFilteredCopy(Func<int, bool> isIndexExcluded)
        {
            if (!_isAllocated)
                return null;

            if (isIndexExcluded == null)
                return this;

            BothUnitsMeasurementsSoA filtered = new()
            {
                EstimatedLength = (short)Math.Min(Count, MAX_LENGTH),
            };
            filtered.Allocate();

            for (int i = 0; i < Count; i++)
            {
                if (isIndexExcluded(i))
                    continue;

                if (i < CountM)
                {
                    filtered.StatusesM.Add(StatusesM[i]);
                    filtered.CosM.Add(CosM[i]);
                    filtered.SinM.Add(SinM[i]);
                    filtered.LaserValuesM.Add(LaserValuesM[i]);
                    filtered.DistanceM.Add(DistanceM[i]);
                }

                if (i < CountS)
                {
                    filtered.StatusesS.Add(StatusesS[i]);
                    filtered.CosS.Add(CosS[i]);
                    filtered.SinS.Add(SinS[i]);
                    filtered.LaserValuesS.Add(LaserValuesS[i]);
                    filtered.DistanceS.Add(DistanceS[i]);
                }
            }

            if (RMSEStatusesM != null)
            {
                List<RMSEStatus> filteredM = new();
                // Walks the M row count rather than the array length, so the RMSE entries stay
                // matched by index to the filtered rows.
                for (int i = 0; i < CountM; i++)
                {
                    if (!isIndexExcluded(i))
                        filteredM.Add(RMSEStatusesM[i]);
                }
                filtered.RMSEStatusesM = filteredM.ToArray();
            }

            if (RMSEStatusesS != null)
            {
                List<RMSEStatus> filteredS = new();
                for (int i = 0; i < CountS; i++)
                {
                    if (!isIndexExcluded(i))
                        filteredS.Add(RMSEStatusesS[i]);
                }
                filtered.RMSEStatusesS = filteredS.ToArray();
            }

            // Sigmas are copied unchanged and are not recomputed for the filtered rows.
            filtered.RMSESigmaM = RMSESigmaM;
            filtered.RMSESigmaS = RMSESigmaS;
            filtered.RawRMSESigmaM = RawRMSESigmaM;
            filtered.RawRMSESigmaS = RawRMSESigmaS;
            filtered.HasDistanceData = HasDistanceData;

            return filtered;
        }
    }
}
