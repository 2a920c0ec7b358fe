/*
 * Turns a list of possibly overlapping change records into batches of records that do not overlap
 * one another. The first pass adds records in order to a queue, and each new record trims or
 * removes the queued records that collide with it, so the new record is kept whole. The second
 * pass splits any record longer than maxChangeLength into consecutive pieces and packs records
 * into batches bounded by a count and by a total length. The result is returned through the out
 * parameter, and empty input gives an empty list of batches.
 */
using System.Collections.Generic;
using System;using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using System.Linq;

namespace RcmReprotectAgent.ChangeLogApplier.Utilities
{
    /// <summary>
    /// This class holds all utility functions for change log applier.
    /// </summary>
    public static class ChangeLogApplierUtilities
    {
        /// <summary>
        /// Method to construct non overlapping changes.
        /// User need to specify 
        /// 1. MaxChangesInaBatch something of the order of 64-128. This will control maximum number of iovec entries created.
        /// 2. Specify MaxMemoryUsage, so that only MaxMemoryUsage could be used for active change records. This is needed for controlling memory consumption.
        /// 3. Specify maxChangeLength.  This to make sure long  continious overlap change records splitted to relatively small change records.
        /// </summary>
        public static void ConstructNonOverlappingChangeRecords(List<ChangeRecord> changeRecords,
            uint maxChangesInaBatch, uint maxMemoryUsage, uint maxChangeLength, 
            out List<List<ChangeRecord>> nonOverlappingChangeRecordBatches)
        {
            nonOverlappingChangeRecordBatches = new List<List<ChangeRecord>>();
            // Holds the records kept so far; each new record is checked against all of them before
            // it is added.
            Queue<ChangeRecord> processedChangeRecords = new Queue<ChangeRecord>();

            var unprocessedChangeRecords = changeRecords.GetEnumerator();

            while (unprocessedChangeRecords.MoveNext())
            {
                var newChangeRecord = unprocessedChangeRecords.Current;
                // Snapshotting the count means each record already queued is checked exactly once
                // per new record; pieces re-queued during this pass land behind the snapshot and
                // are not checked again.
                var recordsLeftToCheck = processedChangeRecords.Count;
                while (recordsLeftToCheck > 0)
                {
                    var currentChangeRecord = processedChangeRecords.Dequeue();
                    recordsLeftToCheck--;

                    // A disjoint record goes back into the queue unchanged.
                    if (newChangeRecord.Disjoint(currentChangeRecord))
                    {
                        processedChangeRecords.Enqueue(currentChangeRecord);
                        continue;
                    }
                    else if (newChangeRecord.Contains(currentChangeRecord))
                    {
                        // When the new record Contains the queued one, the queued one is not
                        // re-queued, so it is dropped.
                        continue;
                    }
                    else
                    {
                        ChangeRecord higherOffseterSubChangeRecord;
                        // When RightOverlap succeeds, the sub-record it returns replaces the
                        // queued record; LeftOverlap below does the same with its own sub-record.
                        if (newChangeRecord.RightOverlap(currentChangeRecord, out higherOffseterSubChangeRecord))
                        {
                            processedChangeRecords.Enqueue(higherOffseterSubChangeRecord);
                            continue;
                        }

                        ChangeRecord lowerOffsetSubChangeRecord;
                        if (newChangeRecord.LeftOverlap(currentChangeRecord, out lowerOffsetSubChangeRecord))
                        {
                            processedChangeRecords.Enqueue(lowerOffsetSubChangeRecord);
                            continue;
                        }

                        if (newChangeRecord.IsContained(currentChangeRecord, out lowerOffsetSubChangeRecord, out higherOffseterSubChangeRecord))
                        {
                            // IsContained can yield two remainders around the new record; a
                            // remainder of zero length is discarded so no empty records reach the
                            // batches.
                            if (lowerOffsetSubChangeRecord.Length != 0)
                            {
                                processedChangeRecords.Enqueue(lowerOffsetSubChangeRecord);
                            }

                            if (higherOffseterSubChangeRecord.Length != 0)
                            {
                                processedChangeRecords.Enqueue(higherOffseterSubChangeRecord);
                            }
                             
                            continue;
                        }
                    }
                }

                // The new record is queued whole after the older records have been trimmed, so
                // later records take precedence over earlier ones where they collide.
                processedChangeRecords.Enqueue(newChangeRecord);
            }

            var changeRecordBatch = new List<ChangeRecord>();
            var procssedChangeRecordsEnumerator = processedChangeRecords.GetEnumerator();
            uint numberOfChangesInaBacth = 0;
            uint memory = 0;
            while (procssedChangeRecordsEnumerator.MoveNext())
            {
                var currentChangeRecord = procssedChangeRecordsEnumerator.Current;
                // Example: with maxChangeLength 40, a record of length 100 becomes pieces of 40,
                // 40 and 20.
                if (currentChangeRecord.Length > maxChangeLength)
                {
                    uint subChangeRecordOfset = 0;
                    uint subChangeRecordSize = currentChangeRecord.Length;
                    while (subChangeRecordSize > 0)
                    {
                        // Each piece advances VolumeOffset and FileOffset by the same amount, so
                        // volume and file positions stay aligned; SequenceDelta, TimeDelta and
                        // FileId are copied unchanged.
                        ChangeRecord subChangeRecord = new ChangeRecord(
                            Math.Min(maxChangeLength, subChangeRecordSize),
                            currentChangeRecord.VolumeOffset + subChangeRecordOfset,
                            currentChangeRecord.FileOffset + subChangeRecordOfset,
                            currentChangeRecord.SequenceDelta,
                            currentChangeRecord.TimeDelta,
                            currentChangeRecord.FileId);

                        subChangeRecordOfset += subChangeRecord.Length;
                        subChangeRecordSize -= subChangeRecord.Length;

                        // Continuing the example with maxChangesInaBatch 2 and maxMemoryUsage 100:
                        // the two pieces of 40 fill one batch with 80 bytes, and the piece of 20
                        // hits the count limit, closes that batch and opens a new one.
                        if (numberOfChangesInaBacth >= maxChangesInaBatch ||
                            memory + subChangeRecord.Length > maxMemoryUsage)
                        {
                            nonOverlappingChangeRecordBatches.Add(changeRecordBatch);
                            changeRecordBatch = new List<ChangeRecord>();
                            numberOfChangesInaBacth = 0;
                            memory = 0;
                        }

                        numberOfChangesInaBacth++;
                        memory += subChangeRecord.Length;
                        changeRecordBatch.Add(subChangeRecord);
                    }
                }
                else
                {
                    // Records within maxChangeLength are packed under the same count and length
                    // limits as the split pieces.
                    if (numberOfChangesInaBacth >= maxChangesInaBatch ||
                        memory + currentChangeRecord.Length > maxMemoryUsage)
                    {
                        nonOverlappingChangeRecordBatches.Add(changeRecordBatch);
                        changeRecordBatch = new List<ChangeRecord>();
                        numberOfChangesInaBacth = 0;
                        memory = 0;
                    }

                    numberOfChangesInaBacth++;
                    memory += currentChangeRecord.Length;
                    changeRecordBatch.Add(currentChangeRecord);
                }
            }

            // The last batch is still open after the loop and is added only if it holds any
            // records.
            if (changeRecordBatch.Any())
            {
                nonOverlappingChangeRecordBatches.Add(changeRecordBatch);
            }

            processedChangeRecords.Clear();
        }
    }
}
