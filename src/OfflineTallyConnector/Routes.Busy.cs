/*
 * Runs the external BUSY converter as a background job and exposes its results. A start request
 * checks the folder, the years and the open company, registers a BusyConversionJob in BusyJobs
 * under BusyJobLock, and returns 202 at once while a background thread runs the converter. Each
 * line the converter writes to standard output feeds progress. Its exit code decides whether the
 * job completes with the list of XML files it produced or fails with a message from its output.
 * Status, download and posting requests later find the job by id. A download retargets the XML to
 * the job's company, and posting checks the posting journal before it queues a job of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OfflineTallyConnector
{
    // BUSY: conversion of a BUSY folder by the BUSY converter, the converted files,
    // and posting them into Tally. The converter's path is the BUSY_CONVERTER environment
    // variable (default: BusyConverter.exe beside the program).
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Each conversion gets its own subfolder under the user's local application data, named by
        /// the job id, so the output files of different jobs never mix.
        /// </summary>
        private static string BusyConversionsRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalnolixPdfToTally", "busy-conversions"); }
        }

        private void StartBusyConversion(BusyConversionRequest input, Stream stream)
        {
            // The folder is trimmed before the existence check and again when it is stored, so
            // spaces around it in the request are tolerated.
            if (input == null || string.IsNullOrWhiteSpace(input.sourceFolder) || !Directory.Exists(input.sourceFolder.Trim()))
                throw new InvalidDataException("Select an existing BUSY data folder.");
            // All whitespace is stripped first, so '2023, 2024' becomes '2023,2024' and passes the
            // pattern below. A trailing comma or a two-digit year such as '23' fails it.
            string years = Regex.Replace(input.years ?? string.Empty, @"\s+", string.Empty);
            if (!Regex.IsMatch(years, @"^\d{4}(,\d{4})*$")) throw new InvalidDataException("Select the BUSY financial years to convert, for example 2023,2024.");
            // The company is resolved before any job or folder exists, so a bad port or a closed
            // company fails the request without leaving an empty output folder behind.
            string company = ResolveOpenCompany(input.company, ValidateTallyPort(input.tallyPort));
            string id = Guid.NewGuid().ToString("N");
            BusyConversionJob job = new BusyConversionJob
            {
                id = id, state = "running", stage = "starting", progress = 5, message = "Starting the BUSY converter.",
                sourceFolder = Path.GetFullPath(input.sourceFolder.Trim()), company = company, years = years,
                outputFolder = Path.Combine(BusyConversionsRoot, id), createdUtc = DateTime.UtcNow
            };
            // The folder is created before the thread starts, so the converter is always given an
            // output folder that exists.
            Directory.CreateDirectory(job.outputFolder);
            // The job is registered before the thread starts, so a status poll that arrives right
            // after the 202 response can already find it.
            lock (BusyJobLock) BusyJobs[id] = job;
            // The thread is a background thread, so a running conversion does not keep the process
            // alive when it exits.
            new Thread(() => RunBusyConversion(job)) { IsBackground = true }.Start();
            WriteJson(stream, 202, BusyJobResponse(job));
        }

        private static void RunBusyConversion(BusyConversionJob job)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder errors = new StringBuilder();
            // The exit code stays -1 if the converter cannot be started or throws, and that case
            // is then treated as a failure, just like a non-zero exit.
            int exitCode = -1;
            try
            {
                string converter = Environment.GetEnvironmentVariable("BUSY_CONVERTER");
                if (string.IsNullOrWhiteSpace(converter)) converter = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BusyConverter.exe");
                // The arguments go in a fixed order: source folder, output folder, company, years.
                // Each one is quoted by QuoteProcessArgument, so paths and company names with
                // spaces stay single arguments.
                ProcessStartInfo start = new ProcessStartInfo(converter, QuoteProcessArgument(job.sourceFolder) + " " + QuoteProcessArgument(job.outputFolder) + " " +
                    QuoteProcessArgument(job.company) + " " + QuoteProcessArgument(job.years))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(start))
                {
                    // Standard error is drained asynchronously while standard output is read
                    // synchronously below, so neither pipe can fill up and block the converter.
                    // The lock is needed because this handler and the catch block both append to
                    // the same builder.
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                    process.BeginErrorReadLine();
                    string line;
                    // Each output line is kept for the failure message and also passed to
                    // UpdateBusyProgress, so progress follows the converter's own messages.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.AppendLine(line);
                        UpdateBusyProgress(job, line);
                    }
                    // The parameterless WaitForExit also waits for the asynchronous error events
                    // to finish, so errors is complete before it is read below.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                lock (errors) errors.AppendLine("The BUSY converter could not be started: " + ex.Message);
            }
            List<string> files = new List<string>();
            // Files are listed only after a zero exit, and only top-level *.xml files count. They
            // are sorted case-insensitively, so the message and the result list them in a stable
            // order.
            if (exitCode == 0) foreach (string file in Directory.GetFiles(job.outputFolder, "*.xml")) files.Add(Path.GetFileName(file));
            files.Sort(StringComparer.OrdinalIgnoreCase);
            // All final fields change together under BusyJobLock, so any reader that takes the
            // same lock sees them as one update.
            lock (BusyJobLock)
            {
                job.completedUtc = DateTime.UtcNow;
                if (exitCode == 0)
                {
                    job.state = "completed"; job.stage = "completed"; job.progress = 100;
                    job.message = "BUSY conversion complete: " + string.Join(", ", files.ToArray()) + ".";
                    job.result = new { outputFolder = job.outputFolder, files };
                }
                else
                {
                    job.state = "failed"; job.stage = "failed";
                    // LastUsefulLine gets standard output followed by standard error, and that
                    // error text includes any start failure appended in the catch block.
                    lock (errors) job.message = LastUsefulLine(output.ToString() + errors.ToString());
                }
            }
        }

        private void BusyConversionStatus(BusyJobRequest input, Stream stream)
        {
            WriteJson(stream, 200, BusyJobResponse(FindBusyJob(input == null ? null : input.jobId)));
        }

        private void DownloadBusyFile(BusyFileRequest input, Stream stream)
        {
            BusyConversionJob job = FindBusyJob(input == null ? null : input.jobId);
            string path = ResolveBusyOutputFile(job, input);
            // The stored file is read as UTF-8 and passed through RetargetBusyXml with the company
            // the conversion was started for. The result is sent as an attachment under the file's
            // own name, and the file on disk is not rewritten.
            byte[] xml = Encoding.UTF8.GetBytes(RetargetBusyXml(File.ReadAllText(path, Encoding.UTF8), job.company));
            WriteResponse(stream, 200, "application/xml; charset=utf-8", xml, "attachment; filename=\"" + Path.GetFileName(path) + "\"");
        }

        private void StartBusyPosting(BusyPostRequest input, Stream stream)
        {
            BusyConversionJob conversion = FindBusyJob(input == null ? null : input.jobId);
            // ResolveBusyOutputFile picks the file from the request, so posting and downloading go
            // through the same file selection.
            string outputFile = ResolveBusyOutputFile(conversion, input);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // The signature is built from the company resolved here and the output file. When
            // allowDuplicates is false, a match in the posting journal returns 409 and no job is
            // created.
            if (!input.allowDuplicates && PostingJournal.Contains(BusyPostingSignature(company, outputFile)))
            {
                WriteJson(stream, 409, new ApiResult(false, "This BUSY file was already posted to '" + company + "'. Set allowDuplicates to post it again."));
                return;
            }
            // The kind is stored trimmed and lowercased.
            BusyPostingJob posting = new BusyPostingJob
            {
                id = Guid.NewGuid().ToString("N"), state = "running", stage = "queued", message = "BUSY posting is queued.",
                company = company, kind = input.kind.Trim().ToLowerInvariant(), year = input.year, createdUtc = DateTime.UtcNow
            };
            lock (BusyPostingJobLock) BusyPostingJobs[posting.id] = posting;
            // The worker is handed the conversion job, the original request, the port and the
            // file, all of them resolved on the request thread.
            new Thread(() => RunBusyPosting(posting, conversion, input, port, outputFile)) { IsBackground = true }.Start();
            WriteJson(stream, 202, BusyPostingJobResponse(posting));
        }

        private void BusyPostingStatus(BusyJobRequest input, Stream stream)
        {
            WriteJson(stream, 200, BusyPostingJobResponse(FindBusyPostingJob(input == null ? null : input.jobId)));
        }
    }
}
