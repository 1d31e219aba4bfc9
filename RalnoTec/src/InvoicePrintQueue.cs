/*
 * Checks the chosen invoice printer name and runs printer submissions one at a time through a
 * shared one-slot semaphore. Each direct print must go through RunAsync so that two jobs never
 * overlap.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RalnoTec {
    // Serializes every direct printer transaction.
    internal static class InvoicePrintQueue {
        private static readonly SemaphoreSlim Lane = new SemaphoreSlim(1, 1);

        internal static void ValidateDirectPrinter(string name) {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Pilih printer faktur di Pengaturan KC Kasir sebelum mencetak langsung.");
            if (name.Length > 300 || Regex.IsMatch(name, @"[\x00-\x1F\x7F]")) throw new InvalidOperationException("Nama printer faktur tidak valid.");
            string normalized = name.ToLowerInvariant();
            if (normalized.Contains("pdf") || normalized.Contains("xps") || normalized.Contains("onenote")) throw new InvalidOperationException("Pilih printer fisik untuk cetak langsung, bukan printer berkas.");
        }

        internal static async Task<T> RunAsync<T>(Func<Task<T>> submit, CancellationToken cancellation) {
            // The wait sits before the try block, so a cancelled wait never releases a slot it did
            // not take. The second cancellation check catches a cancel that arrives just as the
            // slot is acquired.
            await Lane.WaitAsync(cancellation);
            try {
                cancellation.ThrowIfCancellationRequested();
                return await submit();
            } finally { Lane.Release(); }
        }
    }
}
