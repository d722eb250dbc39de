/*
 * Runs one SmartSpin continuous measurement on a VLM/VLS pair, from accumulation time through to
 * downloaded, quality-filtered points. Run resolves the accumulation time (from settings, or by a
 * retried search on each unit), optionally powers the LDM, and starts continuous measurement on
 * both units. It then waits for a stop request or for both units to finish, ends and filters the
 * measurement, downloads both units' point blocks, and drops points of poor quality. Every step
 * sends its command to both units concurrently through UniTask.WhenAll and checks the VLM answer
 * before the VLS answer. Progress flows to the caller through a ProgressState callback, and a
 * finally block ends any unit that may still be measuring.
 */
using System;
using System.Threading;
using API.Bluetooth;
using API.CommandProtocol;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using TelmeZaAlgorithms = Libraries.TelmeZaAlgorithms;

namespace API.DeviceService
{
    /// <summary>
    /// Owns the serialized Bluetooth work of a SmartSpin measurement.
    ///
    /// This type must only orchestrate requests: no UI, audio, motor, or display code
    /// belongs here. A caller must not overlap this session with SmartCheck or another
    /// command on the same two-unit BLE link.
    /// </summary>
    public sealed class SmartSpinMeasurementSession
    {
        /// <summary>
        /// These three values are sent unchanged with each BeginContinuousMeasurement call, to both
        /// units.
        /// </summary>
        private const ushort MEASUREMENT_TIMEOUT = 0;
        private const short MAXIMUM_POINTS_COUNT = 5000;
        private const byte MINIMUM_ANGLE_STEP = 2;
        /// <summary>
        /// The starting value for each unit's accumulation-time search; later attempts use the time
        /// the unit reports instead.
        /// </summary>
        private const uint INITIAL_ACCUMULATION_TIME = 1;
        /// <summary>
        /// Both attempt limits count the first try, so a value of 3 allows at most two retries.
        /// </summary>
        private const int MAX_ACCUMULATION_TIME_ATTEMPTS = 3;
        private const int MAX_BLOCK_DOWNLOAD_ATTEMPTS = 3;
        /// <summary>
        /// Probe settings for the accumulation search: values are calibrated but neither angle nor
        /// laser value is averaged.
        /// </summary>
        private static readonly MeasureSettings ACCUMULATION_MEASURE_SETTINGS = new MeasureSettings
        {
            CalibrateValues = true,
            AverageAngle = false,
            AverageLaserValue = false
        };
        /// <summary>
        /// Written only by RequestStop and never reset, so once stop has been requested any later
        /// Run on the same instance skips the wait loop and ends the measurement straight away.
        /// </summary>
        private bool _stopRequested;

        /// <summary>
        /// Only sets the flag; the wait loop notices it at its next check. This leads to the normal
        /// End, filter and download path, unlike cancellation, which returns CancelledFailure.
        /// </summary>
        public void RequestStop()
        {
            _stopRequested = true;
        }

        public async UniTask<VLResult<SmartSpinMeasurementResult, Failure>> Run(Device vlm, Device vls,
            SmartSpinMeasurementSettings settings, Action<(uint Vlm, uint Vls)> onAccumulationTimeResolved,
            Action<SmartSpinMeasurementState> onStateChanged, CancellationToken cancellationToken)
        {
            // Argument problems throw here. Everything that can go wrong on the link afterwards is
            // returned as a Failure instead.
            Validate(vlm, vls, settings);
            if (cancellationToken.IsCancellationRequested)
            {
                return CancelledFailure();
            }

            // Start both accumulation-time requests at the same time. Awaiting them sequentially
            // adds a full round trip before SmartSpin has even decided what to measure.
            VLResult<(uint Vlm, uint Vls), Failure> determinedAccumulationTime =
                settings.InitialAccumulationTime.HasValue
                    ? settings.InitialAccumulationTime.Value
                    : await DetermineAccumulationTime(vlm, vls, cancellationToken);

            // A supplied InitialAccumulationTime converts straight into a success result. The
            // search path returns the VLM failure in preference to the VLS failure.
            if (!determinedAccumulationTime.TryPick(out (uint vlmTime, uint vlsTime) accumulationTime,
                    out Failure accumulationFailure))
            {
                return accumulationFailure;
            }

            // The callback fires only when the time was searched for, not when the caller supplied
            // it.
            if (!settings.InitialAccumulationTime.HasValue)
            {
                onAccumulationTimeResolved?.Invoke(accumulationTime);
            }

            // LDM power is enabled on both units before measurement starts. Transport failures are
            // checked before command statuses, and a status error on either unit aborts the run
            // with both statuses in the message.
            if (settings.UseLdm)
            {
                (VLResult<CommandStatus, Failure> vlmPower, VLResult<CommandStatus, Failure> vlsPower) =
                    await UniTask.WhenAll(DeviceOperations.ConfigureLDMPower(vlm, true, cancellationToken),
                        DeviceOperations.ConfigureLDMPower(vls, true, cancellationToken));

                if (!vlmPower.TryPick(out CommandStatus vlmPowerStatus, out Failure vlmPowerFailure))
                {
                    return vlmPowerFailure;
                }

                if (!vlsPower.TryPick(out CommandStatus vlsPowerStatus, out Failure vlsPowerFailure))
                {
                    return vlsPowerFailure;
                }

                if (vlmPowerStatus.IsError || vlsPowerStatus.IsError)
                {
                    return CreateLdmPowerFailure(vlmPowerStatus, vlsPowerStatus);
                }
            }

            // These flags tell the finally block which units still need an End command. They are
            // cleared only once a unit is known to have stopped.
            bool vlmMayBeActive = false;
            bool vlsMayBeActive = false;

            try
            {
                // The device may begin capturing after its answer is prepared. Mark it active
                // before awaiting the response so cancellation and transport failures still
                // stop the pair instead of leaving one unit measuring indefinitely.
                vlmMayBeActive = true;
                vlsMayBeActive = true;

                (VLResult<CommandStatus, Failure> vlmStart, VLResult<CommandStatus, Failure> vlsStart) =
                    await UniTask.WhenAll(
                        DeviceOperations.BeginContinuousMeasurement(vlm, accumulationTime.vlmTime,
                            MEASUREMENT_TIMEOUT, MAXIMUM_POINTS_COUNT, MINIMUM_ANGLE_STEP, settings.UseLdm,
                            cancellationToken),
                        DeviceOperations.BeginContinuousMeasurement(vls, accumulationTime.vlsTime,
                            MEASUREMENT_TIMEOUT, MAXIMUM_POINTS_COUNT, MINIMUM_ANGLE_STEP, settings.UseLdm,
                            cancellationToken));

                // Returning here still runs the finally block, which ends both units because both
                // flags were set before the start request.
                if (!vlmStart.TryPick(out CommandStatus vlmStartStatus, out Failure vlmStartFailure))
                {
                    return vlmStartFailure;
                }

                if (!vlsStart.TryPick(out CommandStatus vlsStartStatus, out Failure vlsStartFailure))
                {
                    return vlsStartFailure;
                }

                if (vlmStartStatus.IsError || vlsStartStatus.IsError)
                {
                    return CreateStartFailure(vlmStartStatus, vlsStartStatus);
                }

                // 0 is valid: the loop only waits frame by frame for a stop request without polling state.
                // Any positive interval changes only how often this loop asks for state and
                // never changes in which order the two units receive commands.
                var progress = new ProgressState(onStateChanged);
                // Seeded with the VLM angle at start; only VLM angles feed the arc shown in
                // progress.
                var arc = new LiveArc(vlm.Angle);
                bool completedAutomatically = false;

                // The loop exits in one of three ways: a stop request, both units reaching a
                // terminal status, or cancellation. A failed state request also returns from the
                // method, and the finally block then ends both units.
                while (!_stopRequested)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return CancelledFailure();
                    }

                    // SuppressCancellationThrow turns a cancelled wait into true instead of an
                    // exception, so cancellation takes the same CancelledFailure return as the
                    // check above.
                    bool pollingCancelled = settings.PollingIntervalMilliseconds == 0
                        ? await UniTask.NextFrame(cancellationToken, false).SuppressCancellationThrow()
                        : await UniTask.Delay(settings.PollingIntervalMilliseconds,
                            delayTiming: PlayerLoopTiming.Update,
                            cancellationToken: cancellationToken).SuppressCancellationThrow();
                    if (pollingCancelled)
                    {
                        return CancelledFailure();
                    }

                    // When PollingIntervalMilliseconds is 0, no state is ever requested, so the
                    // loop can only end by a stop request or cancellation. The stop flag is
                    // rechecked after the wait so that no state request is sent once stop has been
                    // asked for.
                    if (_stopRequested || settings.PollingIntervalMilliseconds == 0)
                    {
                        continue;
                    }

                    (VLResult<IntermediateMeasureData, Failure> vlmState,
                        VLResult<IntermediateMeasureData, Failure> vlsState) = await UniTask.WhenAll(
                        DeviceOperations.RefreshContinuousMeasurementState(vlm, cancellationToken),
                        DeviceOperations.RefreshContinuousMeasurementState(vls, cancellationToken));

                    if (!vlmState.TryPick(out IntermediateMeasureData vlmData, out Failure vlmStateFailure))
                    {
                        return vlmStateFailure;
                    }

                    if (!vlsState.TryPick(out IntermediateMeasureData vlsData, out Failure vlsStateFailure))
                    {
                        return vlsStateFailure;
                    }

                    // The first two arguments are the raw point counts. ProgressState keeps the
                    // maximum of each value, so counts and arc never go backwards in reports.
                    progress.UpdateMeasurement(vlmData.PointsCount, vlsData.PointsCount,
                        arc.Add(vlmData.LastMeasure.Angle(vlm.ToVLDevice())));

                    // Both units must be in a terminal state before the filter command.
                    if (IsFinished(vlmData.LastMeasure.Status) && IsFinished(vlsData.LastMeasure.Status))
                    {
                        // A unit that finished on its own needs no End command, so both flags are
                        // cleared. The End step below is also skipped, because each unit's status
                        // showed max points or timeout.
                        completedAutomatically = true;
                        vlmMayBeActive = false;
                        vlsMayBeActive = false;
                        break;
                    }
                }

                // Only reached after a stop request. Each flag follows its own End outcome, so the
                // finally block resends End only to a unit whose End failed.
                if (!completedAutomatically)
                {
                    (VLResult<IntermediateMeasureData, Failure> vlmEnd,
                        VLResult<IntermediateMeasureData, Failure> vlsEnd) = await UniTask.WhenAll(
                        DeviceOperations.EndContinuousMeasurement(vlm, cancellationToken),
                        DeviceOperations.EndContinuousMeasurement(vls, cancellationToken));

                    bool vlmEnded = vlmEnd.TryPick(out IntermediateMeasureData endedVlm,
                        out Failure vlmEndFailure);
                    bool vlsEnded = vlsEnd.TryPick(out IntermediateMeasureData endedVls,
                        out Failure vlsEndFailure);

                    vlmMayBeActive = !vlmEnded;
                    vlsMayBeActive = !vlsEnded;

                    if (!vlmEnded)
                    {
                        return vlmEndFailure;
                    }

                    if (!vlsEnded)
                    {
                        return vlsEndFailure;
                    }

                    // The point counts come from the End answers, and the arc is passed back
                    // unchanged because End carries no new angle.
                    progress.UpdateMeasurement(endedVlm.PointsCount, endedVls.PointsCount, progress.ArcAngle);
                }

                // Checked again here so that a cancellation arriving during End does not go on to
                // the filter command.
                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure();
                }

                (VLResult<ushort, Failure> vlmFilter, VLResult<ushort, Failure> vlsFilter) =
                    await UniTask.WhenAll(
                        DeviceOperations.ConfigureContinuousMeasurementFilter(vlm, settings.FilterLevel,
                            cancellationToken),
                        DeviceOperations.ConfigureContinuousMeasurementFilter(vls, settings.FilterLevel,
                            cancellationToken));

                // Each unit returns the number of points left after filtering at
                // settings.FilterLevel, and that count is what gets downloaded.
                if (!vlmFilter.TryPick(out ushort vlmFilteredCount, out Failure vlmFilterFailure))
                {
                    return vlmFilterFailure;
                }

                if (!vlsFilter.TryPick(out ushort vlsFilteredCount, out Failure vlsFilterFailure))
                {
                    return vlsFilterFailure;
                }

                progress.UpdateFilteredPoints(vlmFilteredCount, vlsFilteredCount);
                // Both units need at least 3 filtered points, otherwise the run ends with a
                // warning before any download.
                if (!HasEnoughPoints(vlmFilteredCount, vlsFilteredCount))
                {
                    return CreateNotEnoughPointsFailure(vlmFilteredCount, vlsFilteredCount);
                }

                if (!(await DownloadMeasurements(vlm, vls, vlmFilteredCount, vlsFilteredCount,
                        settings.UseLdm, progress, cancellationToken)).TryPick(out BothUnitsMeasurementsSoA loaded,
                        out Failure downloadFailure))
                {
                    return downloadFailure;
                }

                // The quality filter can drop further points, so the counts are reported again and
                // the minimum is checked a second time.
                BothUnitsMeasurementsSoA measurements = FilterMeasurementsByQuality(loaded);
                progress.UpdateFilteredPoints((ushort)measurements.CountM, (ushort)measurements.CountS);
                if (!HasEnoughPoints(measurements.CountM, measurements.CountS))
                {
                    return CreateNotEnoughPointsFailure(measurements.CountM, measurements.CountS);
                }

                // The result carries the accumulation time actually used, whether it was supplied
                // or searched for.
                return new SmartSpinMeasurementResult(measurements, accumulationTime);
            }
            finally
            {
                // Stop active units even on cancellation/error. Cancellation tokens in Stop*
                // deliberately do not abort this protective write.
                await StopActiveUnits(vlm, vls, vlmMayBeActive, vlsMayBeActive);
            }
        }

        /// <summary>
        /// Runs both unit searches concurrently and waits for both to finish before either result
        /// is looked at. A VLM failure is returned in preference to a VLS failure.
        /// </summary>
        private static async UniTask<VLResult<(uint Vlm, uint Vls), Failure>> DetermineAccumulationTime(
            Device vlm, Device vls, CancellationToken cancellationToken)
        {
            (VLResult<uint, Failure> vlmTime, VLResult<uint, Failure> vlsTime) = await UniTask.WhenAll(
                DetermineUnitAccumulationTime(vlm, cancellationToken),
                DetermineUnitAccumulationTime(vls, cancellationToken));

            if (!vlmTime.TryPick(out uint accumulationTimeVlm, out Failure vlmFailure))
            {
                return vlmFailure;
            }

            if (!vlsTime.TryPick(out uint accumulationTimeVls, out Failure vlsFailure))
            {
                return vlsFailure;
            }

            return (accumulationTimeVlm, accumulationTimeVls);
        }

        /// <summary>
        /// The accumulation finder may legitimately need to raise the measurement time,
        /// so each attempt uses the time reported by the previous answer. Only the
        /// accumulation request is repeated; the following request is sent only after
        /// both units finish.
        /// </summary>
        private static async UniTask<VLResult<uint, Failure>> DetermineUnitAccumulationTime(
            Device device, CancellationToken cancellationToken)
        {
            // Example: attempt 0 probes with 1, and the unit answers with an unusable status and a
            // time of 4. Attempt 1 then probes with 4, and if that status is usable, its reported
            // time is returned. If attempt 2 is still unusable, a failure is returned.
            uint accumulationTime = INITIAL_ACCUMULATION_TIME;

            for (int attempt = 0; attempt < MAX_ACCUMULATION_TIME_ATTEMPTS; attempt++)
            {
                VLResult<(MeasureData, uint, CommandStatus), Failure> result = await DeviceOperations.Measure(
                    device, ACCUMULATION_MEASURE_SETTINGS, accumulationTime, recalculateAccumulationTime: true,
                    strict: true, angleFilterLevel: null, cancellationToken: cancellationToken);

                bool picked = result.TryPick(out (MeasureData measureData, uint accumulationTime, CommandStatus status)
                    answer, out Failure failure);
                // strict and recalculateAccumulationTime are both true here, so the unit is asked
                // to find its own time. The reported time is accepted only together with a usable
                // status.
                if (picked && CanUseAccumulationMeasurement(answer.status))
                {
                    return answer.accumulationTime;
                }

                if (picked)
                {
                    // The next probe uses the time this unit just reported, and an unusable answer
                    // becomes a warning failure. That failure ends the search only if this was the
                    // last attempt.
                    accumulationTime = answer.accumulationTime;
                    failure = CreateInvalidAccumulationMeasurementFailure(device, answer.measureData.MLevel,
                        answer.status);
                }

                // A transport failure is retried only when IsRecoverableMeasurementFailure accepts
                // it, and the retry keeps the same accumulation time. Nothing is retried after the
                // last attempt.
                if ((!picked && !DeviceOperations.IsRecoverableMeasurementFailure(device, failure))
                    || attempt == MAX_ACCUMULATION_TIME_ATTEMPTS - 1)
                {
                    return failure;
                }

                // Waits one frame between attempts. A cancelled wait yields true and returns
                // CancelledFailure; otherwise the loop continues.
                if (!await UniTask.NextFrame(cancellationToken, false).SuppressCancellationThrow())
                {
                    continue;
                }

                return CancelledFailure();
            }

            return CancelledFailure();
        }

        /// <summary>
        /// An answer is usable only when the command is done, has no error, its marker is normal
        /// and it did not overflow.
        /// </summary>
        private static bool CanUseAccumulationMeasurement(CommandStatus status)
        {
            return status.IsDone && !status.IsError && status.IsMarkerNormal && !status.IsOverflow;
        }

        /// <summary>
        /// Downloads the filtered points of both units block by block. For each block index, both
        /// reads run concurrently, and every pair of packages is appended to one
        /// structure-of-arrays result.
        /// </summary>
        private static async UniTask<VLResult<BothUnitsMeasurementsSoA, Failure>> DownloadMeasurements(
            Device vlm, Device vls, ushort vlmPointsCount, ushort vlsPointsCount, bool useLdm,
            ProgressState progress, CancellationToken cancellationToken)
        {
            // Example, with 50-point blocks: 120 VLM points make 3 blocks and 40 VLS points make
            // 1, so there are 4 blocks in total and 3 iterations.
            int vlmBlocksCount = GetBlocksCount(vlmPointsCount);
            int vlsBlocksCount = GetBlocksCount(vlsPointsCount);
            int totalBlocksCount = vlmBlocksCount + vlsBlocksCount;
            int iterationsCount = Math.Max(vlmBlocksCount, vlsBlocksCount);

            var measurements = new BothUnitsMeasurementsSoA
            {
                EstimatedLength = (short)Math.Max(vlmPointsCount, vlsPointsCount)
            };
            measurements.Allocate();

            // Run calls this only after HasEnoughPoints, so each unit has at least one block, and
            // block 0 always replaces these defaults before they could be reused.
            var vlmPackage = default(FinalMeasureDataPackage);
            var vlsPackage = default(FinalMeasureDataPackage);

            for (int blockIndex = 0; blockIndex < iterationsCount; blockIndex++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure();
                }

                // Once a unit has no blocks left, its read is replaced by an already-completed
                // task holding its last package. That package is then passed on with a valid count
                // of 0.
                UniTask<VLResult<FinalMeasureDataPackage, Failure>> vlmRead = blockIndex < vlmBlocksCount
                    ? ReadMeasurementBlock(vlm, (byte)blockIndex, cancellationToken)
                    : UniTask.FromResult<VLResult<FinalMeasureDataPackage, Failure>>(vlmPackage);
                UniTask<VLResult<FinalMeasureDataPackage, Failure>> vlsRead = blockIndex < vlsBlocksCount
                    ? ReadMeasurementBlock(vls, (byte)blockIndex, cancellationToken)
                    : UniTask.FromResult<VLResult<FinalMeasureDataPackage, Failure>>(vlsPackage);

                (VLResult<FinalMeasureDataPackage, Failure> vlmResult,
                    VLResult<FinalMeasureDataPackage, Failure> vlsResult) =
                    await UniTask.WhenAll(vlmRead, vlsRead);

                // TryPick writes into the outer package variables, which is what lets later
                // iterations reuse the shorter unit's last package.
                if (!vlmResult.TryPick(out vlmPackage, out Failure vlmFailure))
                {
                    return vlmFailure;
                }

                if (!vlsResult.TryPick(out vlsPackage, out Failure vlsFailure))
                {
                    return vlsFailure;
                }

                int vlmValidCount = GetReceivedPointsCount(vlmPointsCount, vlmBlocksCount, blockIndex);
                int vlsValidCount = GetReceivedPointsCount(vlsPointsCount, vlsBlocksCount, blockIndex);
                measurements.AddFinalMeasureDataPackage(vlmPackage, vlsPackage, (vlmValidCount, vlsValidCount),
                    useLdm);

                // With the 3-block and 1-block example, progress after each block is 2/4, 3/4 and
                // 4/4, because a unit with no blocks left stops adding to the count.
                int downloadedBlocksCount = Math.Min(blockIndex + 1, vlmBlocksCount)
                                           + Math.Min(blockIndex + 1, vlsBlocksCount);
                progress.UpdateDownloadProgress(downloadedBlocksCount / (double)totalBlocksCount);
            }

            return measurements;
        }

        /// <summary>
        /// Plane up to 3000 and edge/corner up to 5000 points span several 50-point
        /// blocks. This method only downloads one block of a device's raw arrays.
        /// Converting angles/laser and filtering by MC/MS are intentionally separate steps.
        /// </summary>
        private static async UniTask<VLResult<FinalMeasureDataPackage, Failure>> ReadMeasurementBlock(
            Device device, byte blockIndex, CancellationToken cancellationToken)
        {
            // Reads the same block up to MAX_BLOCK_DOWNLOAD_ATTEMPTS times. It retries only
            // failures that IsRecoverableMeasurementFailure accepts and waits one frame before
            // each retry.
            for (int attempt = 0;; attempt++)
            {
                VLResult<FinalMeasureDataPackage, Failure> result = await DeviceOperations.ReadContinuousMeasurementData(
                    device, blockIndex, FinalMeasureDataPackage.SIZE_OF, cancellationToken);
                if (result.TryPick(out FinalMeasureDataPackage package, out Failure failure))
                {
                    return package;
                }

                bool willRetry = DeviceOperations.IsRecoverableMeasurementFailure(device, failure)
                                 && attempt < MAX_BLOCK_DOWNLOAD_ATTEMPTS - 1;
                if (!willRetry)
                {
                    return failure;
                }

                if (!await UniTask.NextFrame(cancellationToken, false).SuppressCancellationThrow())
                {
                    continue;
                }

                return CancelledFailure();
            }
        }

        /// <summary>
        /// The predicate returns false only for an index that is inside both units' counts and
        /// whose two statuses are both normal quality. It returns true for every other index.
        /// </summary>
        private static BothUnitsMeasurementsSoA FilterMeasurementsByQuality(BothUnitsMeasurementsSoA measurements)
        {
            return measurements.CreateFilteredCopy(index =>
            {
                if (index < measurements.CountM && index < measurements.CountS
                    && measurements.StatusesM[index].IsNormalQuality
                    && measurements.StatusesS[index].IsNormalQuality)
                {
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Uses CancellationToken.None so that End is still sent after cancellation. A unit that is
        /// not flagged gets an already-completed default result, and both outcomes are discarded.
        /// </summary>
        private static async UniTask StopActiveUnits(Device vlm, Device vls, bool stopVlm, bool stopVls)
        {
            UniTask<VLResult<IntermediateMeasureData, Failure>> vlmStop = stopVlm
                ? DeviceOperations.EndContinuousMeasurement(vlm, CancellationToken.None)
                : UniTask.FromResult<VLResult<IntermediateMeasureData, Failure>>(default(IntermediateMeasureData));
            UniTask<VLResult<IntermediateMeasureData, Failure>> vlsStop = stopVls
                ? DeviceOperations.EndContinuousMeasurement(vls, CancellationToken.None)
                : UniTask.FromResult<VLResult<IntermediateMeasureData, Failure>>(default(IntermediateMeasureData));
            await UniTask.WhenAll(vlmStop, vlsStop);
        }

        /// <summary>
        /// Ceiling division: with 50-point blocks, 120 points give (120 + 49) / 50 = 3 blocks, and
        /// 0 points give 0 blocks.
        /// </summary>
        private static int GetBlocksCount(int pointsCount)
        {
            return (pointsCount + FinalMeasureDataPackage.MAX_DATA_COUNT - 1) / FinalMeasureDataPackage.MAX_DATA_COUNT;
        }

        /// <summary>
        /// Number of valid points in a given block. With 120 points and 3 blocks, blocks 0 and 1
        /// hold a full 50 and block 2 holds 120 % 50 = 20; a remainder of 0 means the last block is
        /// full.
        /// </summary>
        private static int GetReceivedPointsCount(int pointsCount, int blocksCount, int blockIndex)
        {
            if (blockIndex >= blocksCount)
            {
                return 0;
            }

            if (blockIndex < blocksCount - 1)
            {
                return FinalMeasureDataPackage.MAX_DATA_COUNT;
            }

            int remainder = pointsCount % FinalMeasureDataPackage.MAX_DATA_COUNT;
            return remainder == 0 ? FinalMeasureDataPackage.MAX_DATA_COUNT : remainder;
        }

        /// <summary>
        /// A unit counts as finished once it has reached max points or timed out.
        /// </summary>
        private static bool IsFinished(MeasureStatus status)
        {
            return status.IsMaxPoints || status.IsTimeout;
        }

        /// <summary>
        /// The separate constant in CreateNotEnoughPointsFailure holds the same value, so its
        /// message matches this check.
        /// </summary>
        private static bool HasEnoughPoints(int vlmCount, int vlsCount)
        {
            const int MINIMUM_POINTS_COUNT = 3;
            return vlmCount >= MINIMUM_POINTS_COUNT && vlsCount >= MINIMUM_POINTS_COUNT;
        }

        /// <summary>
        /// Checks nulls, then device positions, then the polling interval, then that a supplied
        /// accumulation time is nonzero for both units.
        /// </summary>
        private static void Validate(Device vlm, Device vls, SmartSpinMeasurementSettings settings)
        {
            if (vlm == null)
            {
                throw new ArgumentNullException(nameof(vlm));
            }

            if (vls == null)
            {
                throw new ArgumentNullException(nameof(vls));
            }

            if (vlm.Type != TelmeZaAlgorithms.VlDeviceType.Vlm
                || vls.Type != TelmeZaAlgorithms.VlDeviceType.Vls)
            {
                throw new ArgumentException(
                    "SmartSpin measurement requires VLM and VLS devices in the corresponding positions.");
            }

            if (settings.PollingIntervalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(settings),
                    "Polling interval cannot be negative.");
            }

            if (settings.InitialAccumulationTime is var (vlmTime, vlsTime) && (vlmTime == 0 || vlsTime == 0))
            {
                throw new ArgumentOutOfRangeException(nameof(settings),
                    "Accumulation time must be greater than zero for both units.");
            }
        }

        /// <summary>
        /// Both statuses go into the message, whichever unit reported the error.
        /// </summary>
        private static Failure CreateStartFailure(CommandStatus vlmStatus, CommandStatus vlsStatus)
        {
            return new Failure("SmartSpinMeasurementStartFailed",
                $"Continuous measurement was not started (VLM: {vlmStatus}, VLS: {vlsStatus}).",
                FailureType.Error);
        }

        private static Failure CreateLdmPowerFailure(CommandStatus vlmStatus, CommandStatus vlsStatus)
        {
            return new Failure("SmartSpinLdmPowerFailed",
                $"LDM power was not enabled (VLM: {vlmStatus}, VLS: {vlsStatus}).",
                FailureType.Error);
        }

        private static Failure CreateNotEnoughPointsFailure(int vlmCount, int vlsCount)
        {
            const int MINIMUM_POINTS_COUNT = 3;
            return new Failure("NotEnoughValidMeasurementPoints",
                $"Not enough valid measurement points. At least {MINIMUM_POINTS_COUNT} points are required for each unit " +
                $"(VLM: {vlmCount}, VLS: {vlsCount}).",
                FailureType.Warning);
        }

        /// <summary>
        /// Includes the probe's measurement level and the status as a byte string, so the unusable
        /// answer can be inspected from the message.
        /// </summary>
        private static Failure CreateInvalidAccumulationMeasurementFailure(Device device, byte measurementLevel,
            CommandStatus status)
        {
            return new Failure("InvalidSmartSpinAccumulationMeasurement",
                $"Cannot determine accumulation time for {device.Type} from measurement level '{measurementLevel}' and status '{status.AsByteString()}'.",
                FailureType.Warning);
        }

        /// <summary>
        /// Shared by every cancellation path; it is a BleFailure with the Cancelled code and
        /// warning severity.
        /// </summary>
        private static BleFailure CancelledFailure()
        {
            return new BleFailure("SmartSpinMeasurementCancelled",
                "SmartSpin measurement was cancelled.", BleErrorCode.Cancelled, FailureType.Warning);
        }

        /// <summary>
        /// Collects the counts, arc and download fraction, and reports the full snapshot through
        /// the callback after every change. The constructor reports at once, so the caller gets a
        /// zero state as soon as measurement has started.
        /// </summary>
        private sealed class ProgressState
        {
            private readonly Action<SmartSpinMeasurementState> _onStateChanged;

            public short VlmPointsCount { get; private set; }
            public short VlsPointsCount { get; private set; }
            public ushort VlmFilteredPointsCount { get; private set; }
            public ushort VlsFilteredPointsCount { get; private set; }
            public double ArcAngle { get; private set; }
            public double DownloadProgress { get; private set; }

            public ProgressState(Action<SmartSpinMeasurementState> onStateChanged)
            {
                _onStateChanged = onStateChanged;
                Report();
            }

            public void UpdateMeasurement(short vlmPointsCount, short vlsPointsCount, double arcAngle)
            {
                // Math.Max keeps raw counts and the arc from decreasing, even when a later poll or
                // End answer reports less.
                VlmPointsCount = Math.Max(VlmPointsCount, vlmPointsCount);
                VlsPointsCount = Math.Max(VlsPointsCount, vlsPointsCount);
                ArcAngle = Math.Max(ArcAngle, arcAngle);
                Report();
            }

            public void UpdateFilteredPoints(ushort vlmFilteredPointsCount, ushort vlsFilteredPointsCount)
            {
                // Overwritten rather than maximised, because quality filtering can legitimately
                // lower the counts after the filter command.
                VlmFilteredPointsCount = vlmFilteredPointsCount;
                VlsFilteredPointsCount = vlsFilteredPointsCount;
                Report();
            }

            public void UpdateDownloadProgress(double downloadProgress)
            {
                // Clamped to at most 1 and never allowed to decrease.
                DownloadProgress = Math.Max(DownloadProgress, Math.Min(1, downloadProgress));
                Report();
            }

            private void Report()
            {
                _onStateChanged?.Invoke(new SmartSpinMeasurementState(VlmPointsCount, VlsPointsCount,
                    VlmFilteredPointsCount, VlsFilteredPointsCount, ArcAngle, DownloadProgress));
            }
        }

        /// <summary>
        /// Angles can wrap between 360 and 0. Unwrapping every polled sample gives a
        /// monotonic arc during long spins.
        /// </summary>
        private sealed class LiveArc
        {
            /// <summary>
            /// _previousAngle is the last raw reading. _unwrappedAngle accumulates the signed steps
            /// between readings, and the minimum and maximum track how far that running total has
            /// reached in each direction.
            /// </summary>
            private double _previousAngle;
            private double _unwrappedAngle;
            private double _minimumAngle;
            private double _maximumAngle;

            public LiveArc(double startAngle)
            {
                _previousAngle = startAngle;
                _unwrappedAngle = startAngle;
                _minimumAngle = startAngle;
                _maximumAngle = startAngle;
            }

            public double Add(double angle)
            {
                // The step is mapped into [-180, 180). Example: 350 followed by 10 gives (10 - 350
                // + 540) % 360 - 180 = 20, and 10 followed by 350 gives -20.
                double delta = (angle - _previousAngle + 540) % 360 - 180;
                _unwrappedAngle += delta;
                _minimumAngle = Math.Min(_minimumAngle, _unwrappedAngle);
                _maximumAngle = Math.Max(_maximumAngle, _unwrappedAngle);
                _previousAngle = angle;
                // Returns the whole-degree span covered so far. Example: a start of 0 followed by
                // 90, 180, 270 and 0 unwraps to 360, giving 360.
                return Math.Floor(_maximumAngle - _minimumAngle);
            }
        }
    }
}
