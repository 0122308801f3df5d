/*
 * Exposes a compression or decompression job's progress, sizes and error, with Try methods for
 * fetching its output.
 */
using System;

namespace VALSANO.LZMA
{
	public interface ksICompressionTask
	{
		float Progress { get; }
		bool IsComplete { get; }
		bool IsCompression { get; }
		bool IsDecompression { get; }
		long EncodedSize { get; }
		long RawSize { get; }
		System.Exception Exception { get; }

		bool TryGetEncodedData(out byte[] encodedData);
		bool TryGetRawData(out byte[] rawData);
	}
}
