/// <summary>
/// Compresses a caller's input buffer into deflate blocks, optionally wrapped in a header and an
/// Adler-32 trailer. Initialize checks the parameters, sizes the buffers and calls ResetStream.
/// CompressStream is then called again and again with more input, more output space or a flush
/// mode, and EndCompression releases the buffers. Each CompressStream call picks a routine by
/// level: DeflateStored copies input unchanged, DeflateFast emits greedy matches and DeflateSlow
/// lazy ones. All three share one DeflateState: FillWindow reads input into a sliding window,
/// InsertString and LongestMatch keep and search hash chains, Tally records symbols, FlushBlockOnly
/// hands blocks to TreeEncoder and FlushPending copies queued bytes out.
/// </summary>
internal class DeflateEngine
{
	internal class DeflateState : StreamStateBase
	{
		/// <summary>
		/// The stream that FillWindow, ReadBuffer and FlushPending work on; CompressStream sets it
		/// again on each call.
		/// </summary>
		internal CompressionStream Stream;

		/// <summary>
		/// INIT_STATE until CompressStream writes the header, BUSY_STATE while data flows, and
		/// FINISH_STATE once a routine reports finish_started or finish_done.
		/// </summary>
		internal DeflateEngine.StreamState Status;

		/// <summary>
		/// Holds output bytes queued for the caller and, from SymBufStart on, the tallied symbols.
		/// With LitBufSize L, two-byte distances fill L to 3L-1 and one-byte lengths or literals
		/// fill 3L to 4L-1.
		/// </summary>
		internal byte[] PendingBuf;

		internal uint PendingBufSize;

		/// <summary>
		/// Offset in PendingBuf of the next byte FlushPending copies out.
		/// </summary>
		internal uint PendingOut;

		/// <summary>
		/// Count of queued bytes not yet copied to the caller's buffer.
		/// </summary>
		internal int Pending;

		/// <summary>
		/// 0 writes a header and trailer, 1 writes neither, and -1 marks that the trailer has been
		/// queued.
		/// </summary>
		internal int NoHeader;

		internal Xceed.Compression.CompressionEngine.Managed.DataTypeValue DataType;

		internal byte Method;

		internal Xceed.Compression.CompressionEngine.Managed.FlushValue LastFlush;

		internal uint WindowSize;

		internal uint WindowBits;

		/// <summary>
		/// WindowSize - 1; masks a window position into a HashPrev index.
		/// </summary>
		internal uint WindowMask;

		/// <summary>
		/// Twice WindowSize bytes. Input is appended after StrStart + Lookahead, and FillWindow
		/// copies the upper half down once StrStart reaches WindowSize + MaxDist.
		/// </summary>
		internal byte[] Window;

		internal uint WindowBufferSize;

		/// <summary>
		/// Farthest back a match may start: WindowSize - MIN_LOOKAHEAD.
		/// </summary>
		internal uint MaxDist;

		internal uint MaxMatch;

		internal uint MinLookahead;

		/// <summary>
		/// For each position masked by WindowMask, the previous position with the same hash.
		/// Together with HashHead it forms the chains LongestMatch walks, and 0 ends a chain.
		/// </summary>
		internal ushort[] HashPrev;

		/// <summary>
		/// For each hash value, the most recent position inserted. 0 means an empty chain, so a
		/// match starting at position 0 is never found.
		/// </summary>
		internal ushort[] HashHead;

		/// <summary>
		/// Rolling hash of the three bytes starting at the position being inserted.
		/// </summary>
		internal uint InsH;

		internal uint HashSize;

		internal uint HashBits;

		internal uint HashMask;

		/// <summary>
		/// Set to (HashBits + 2) / 3, so a byte is shifted out of HashMask after three updates;
		/// memLevel 8 gives HashBits 15 and HashShift 5.
		/// </summary>
		internal uint HashShift;

		/// <summary>
		/// Window offset where the current block begins. It can go negative after a slide, and
		/// FlushBlockOnly then passes no window.
		/// </summary>
		internal int BlockStart;

		/// <summary>
		/// Length of the match found at StrStart; MIN_MATCH - 1 or less means none.
		/// </summary>
		internal uint MatchLength;

		/// <summary>
		/// Start of the match held back from the previous position in DeflateSlow.
		/// </summary>
		internal uint PrevMatch;

		/// <summary>
		/// Non-zero in DeflateSlow when the byte at StrStart - 1 is still owed as a literal or a
		/// match.
		/// </summary>
		internal int MatchAvailable;

		internal uint StrStart;

		internal uint MatchStart;

		/// <summary>
		/// Bytes read into Window at and after StrStart and not yet consumed.
		/// </summary>
		internal uint Lookahead;

		/// <summary>
		/// Length of the match held from the previous position; LongestMatch only records matches
		/// longer than this.
		/// </summary>
		internal uint PrevLength;

		/// <summary>
		/// This and the next three values are loaded from ConfigurationTable for Level and steer
		/// LongestMatch and the lazy rules.
		/// </summary>
		internal uint MaxChainLength;

		internal uint MaxLazyMatch;

		internal int Level;

		internal Xceed.Compression.CompressionEngine.Managed.CompressionStrategy Strategy;

		internal uint GoodMatch;

		internal int NiceMatch;

		/// <summary>
		/// Frequency counts for literals and lengths, which Tally increments.
		/// </summary>
		internal TreeEncoder.TreeNode[] DynLTree;

		/// <summary>
		/// Frequency counts for distance codes, which Tally increments for each match.
		/// </summary>
		internal TreeEncoder.TreeNode[] DynDTree;

		internal TreeEncoder.TreeNode[] BlTree;

		internal TreeEncoder.TreeDescriptor LDesc = new TreeEncoder.TreeDescriptor();

		internal TreeEncoder.TreeDescriptor DDesc = new TreeEncoder.TreeDescriptor();

		internal TreeEncoder.TreeDescriptor BlDesc = new TreeEncoder.TreeDescriptor();

		internal ushort[] BlCount = new ushort[16];

		internal int[] Heap = new int[(int)DeflateEngine.TreeConstants.HEAP_SIZE];

		internal int HeapLen;

		internal int HeapMax;

		internal byte[] Depth = new byte[(int)DeflateEngine.TreeConstants.HEAP_SIZE];

		/// <summary>
		/// PendingBuf offset where the one-byte lengths or literals start (3 * LitBufSize).
		/// </summary>
		internal int SymBufOffset;

		internal uint LitBufSize;

		/// <summary>
		/// Count of symbols tallied so far; Tally reports the buffer full at LitBufSize - 1.
		/// </summary>
		internal uint SymNext;

		/// <summary>
		/// PendingBuf offset where the two-byte distances start (LitBufSize).
		/// </summary>
		internal int SymBufStart;

		internal uint OptLen;

		internal uint StaticLen;

		/// <summary>
		/// Count of matches tallied, as opposed to literals.
		/// </summary>
		internal uint Matches;

		internal int Insert;

		internal ushort BiBuf;

		internal int BiValid;

		/// <summary>
		/// Fills every tree array with node objects, since Tally increments Freq on entries in
		/// place and an empty slot would throw.
		/// </summary>
		internal DeflateState()
		{
			this.DynLTree = new TreeEncoder.TreeNode[(int)DeflateEngine.TreeConstants.HEAP_SIZE];
			for (int i = 0; i < this.DynLTree.Length; i++)
			{
				this.DynLTree[i] = new TreeEncoder.TreeNode();
			}
			this.DynDTree = new TreeEncoder.TreeNode[61];
			for (int j = 0; j < this.DynDTree.Length; j++)
			{
				this.DynDTree[j] = new TreeEncoder.TreeNode();
			}
			this.BlTree = new TreeEncoder.TreeNode[39];
			for (int k = 0; k < this.BlTree.Length; k++)
			{
				this.BlTree[k] = new TreeEncoder.TreeNode();
			}
		}
	}

	/// <summary>
	/// One row of tuning values per compression level, read by LongestMatchInit and
	/// SetLevelAndStrategy.
	/// </summary>
	private class DeflateConfig
	{
		internal ushort GoodLength;

		internal ushort MaxLazy;

		internal ushort NiceLength;

		internal ushort MaxChain;

		internal DeflateEngine.DeflateMode DeflateFunction;

		internal DeflateConfig(ushort good_length, ushort max_lazy, ushort nice_length, ushort max_chain, DeflateEngine.DeflateMode func)
		{
			this.GoodLength = good_length;
			this.MaxLazy = max_lazy;
			this.NiceLength = nice_length;
			this.MaxChain = max_chain;
			this.DeflateFunction = func;
		}
	}

	private enum DeflateMode
	{
		deflate_stored,
		deflate_fast,
		deflate_slow
	}

	/// <summary>
	/// What a deflate routine reports: need_more when input or output space ran out, block_done
	/// after a flushed block, finish_started when the last block was begun but output is full, and
	/// finish_done when it has been queued with room to spare.
	/// </summary>
	private enum BlockState
	{
		need_more,
		block_done,
		finish_started,
		finish_done
	}

	/// <summary>
	/// MIN_LOOKAHEAD equals MAX_MATCH + MIN_MATCH + 1 (258 + 3 + 1).
	/// </summary>
	internal enum TreeConstants
	{
		LENGTH_CODES = 29,
		LITERALS = 256,
		L_CODES = 286,
		D_CODES = 30,
		BL_CODES = 19,
		HEAP_SIZE = 573,
		MAX_BITS = 15,
		MIN_LOOKAHEAD = 262,
		MIN_MATCH = 3,
		MAX_MATCH = 258,
		TOO_FAR = 4096
	}

	internal enum StreamState
	{
		INIT_STATE = 42,
		BUSY_STATE = 113,
		FINISH_STATE = 666
	}

	/// <summary>
	/// GetErrorMessage reads entry 2 minus the numeric return code, so the order must match the
	/// code values counting down from 2.
	/// </summary>
	internal static string[] ErrorMessages = new string[]
	{
		"need dictionary",
		"stream end",
		"",
		"file error",
		"stream error",
		"data error",
		"insufficient memory",
		"buffer error",
		"incompatible version",
		"internal error"
	};

	/// <summary>
	/// Indexed by level 0 to 9; the columns are good length, lazy length, nice length and chain
	/// length. Level 0 stores, levels 1 to 3 use DeflateFast, where the lazy column is the longest
	/// match whose positions are all hashed, and levels 4 to 9 use DeflateSlow.
	/// </summary>
	private static DeflateEngine.DeflateConfig[] ConfigurationTable = new DeflateEngine.DeflateConfig[]
	{
		new DeflateEngine.DeflateConfig(0, 0, 0, 0, DeflateEngine.DeflateMode.deflate_stored),
		new DeflateEngine.DeflateConfig(4, 4, 8, 4, DeflateEngine.DeflateMode.deflate_fast),
		new DeflateEngine.DeflateConfig(4, 5, 16, 8, DeflateEngine.DeflateMode.deflate_fast),
		new DeflateEngine.DeflateConfig(4, 6, 32, 32, DeflateEngine.DeflateMode.deflate_fast),
		new DeflateEngine.DeflateConfig(4, 4, 16, 16, DeflateEngine.DeflateMode.deflate_slow),
		new DeflateEngine.DeflateConfig(8, 16, 32, 32, DeflateEngine.DeflateMode.deflate_slow),
		new DeflateEngine.DeflateConfig(8, 16, 128, 128, DeflateEngine.DeflateMode.deflate_slow),
		new DeflateEngine.DeflateConfig(8, 32, 128, 256, DeflateEngine.DeflateMode.deflate_slow),
		new DeflateEngine.DeflateConfig(32, 128, 258, 1024, DeflateEngine.DeflateMode.deflate_slow),
		new DeflateEngine.DeflateConfig(32, 258, 258, 4096, DeflateEngine.DeflateMode.deflate_slow)
	};

	/// <summary>
	/// Checks the parameters, allocates a DeflateState sized by windowBits and memLevel, attaches
	/// it to the stream and resets it. Any invalid value returns Z_STREAM_ERROR with nothing
	/// attached.
	/// </summary>
	internal static Xceed.Compression.CompressionEngine.Managed.ReturnCode Initialize(CompressionStream stream, int level, int method, int windowBits, int memLevel, Xceed.Compression.CompressionEngine.Managed.CompressionStrategy strategy)
	{
		if (stream == null)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		stream.Msg = null;
		// Z_DEFAULT_COMPRESSION is mapped to level 6 before the range check.
		if (level == (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_DEFAULT_COMPRESSION)
		{
			level = 6;
		}
		int noHeader;
		// A negative windowBits asks for raw output with no header or trailer. NoHeader holds that
		// choice.
		if (windowBits < 0)
		{
			noHeader = 1;
			windowBits = -windowBits;
		}
		else
		{
			noHeader = 0;
		}
		// method must be 8 and memLevel 1 to 9; otherwise control drops to the final
		// Z_STREAM_ERROR.
		if (memLevel >= 1 && memLevel <= 9 && method == 8)
		{
			if (windowBits < 9 || windowBits > 15)
			{
				return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
			}
			if (level < (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_NO_COMPRESSION || level > (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_BEST_COMPRESSION)
			{
				return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
			}
			if (strategy < Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_DEFAULT_STRATEGY || strategy > Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_HUFFMAN_ONLY)
			{
				return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
			}
			DeflateEngine.DeflateState state = new DeflateEngine.DeflateState();
			// The state is attached before ResetStream, which reads it back from stream.State.
			stream.State = state;
			state.Stream = stream;
			state.NoHeader = noHeader;
			state.WindowBits = (uint)windowBits;
			state.WindowSize = 1u << (int)state.WindowBits;
			state.WindowMask = state.WindowSize - 1u;
			state.MaxDist = DeflateEngine.GetMaxDistance(state);
			state.MaxMatch = (uint)DeflateEngine.TreeConstants.MAX_MATCH;
			state.MinLookahead = (uint)DeflateEngine.TreeConstants.MIN_LOOKAHEAD;
			// The hash and symbol buffers scale with memLevel. For memLevel 8 this gives HashBits
			// 15, HashSize 32768, LitBufSize 16384 and a 65536-byte PendingBuf.
			state.HashBits = (uint)(memLevel + 7);
			state.HashSize = 1u << (int)state.HashBits;
			state.HashMask = state.HashSize - 1u;
			state.HashShift = (state.HashBits + (uint)DeflateEngine.TreeConstants.MIN_MATCH - 1u) / (uint)DeflateEngine.TreeConstants.MIN_MATCH;
			state.Window = new byte[2 * (int)state.WindowSize];
			state.HashPrev = new ushort[(int)state.WindowSize];
			state.HashHead = new ushort[(int)state.HashSize];
			// The shift binds after the addition, so this is 1 << (memLevel + 6).
			state.LitBufSize = 1u << memLevel + 6;
			state.PendingBuf = new byte[(int)state.LitBufSize * 4];
			state.PendingBufSize = state.LitBufSize * 4u;
			// Distances occupy LitBufSize to 3 * LitBufSize - 1 and lengths start at 3 *
			// LitBufSize. Because Tally reports full at LitBufSize - 1 symbols, the two areas
			// never overlap.
			state.SymBufStart = (int)state.LitBufSize;
			state.SymBufOffset = 3 * (int)state.LitBufSize;
			state.Level = level;
			state.Strategy = strategy;
			state.Method = (byte)method;
			return DeflateEngine.ResetStream(stream);
		}
		return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
	}

	/// <summary>
	/// Clears the counters and the hash, reloads level tuning and reinitialises the trees. The
	/// buffers stay allocated.
	/// </summary>
	internal static Xceed.Compression.CompressionEngine.Managed.ReturnCode ResetStream(CompressionStream stream)
	{
		if (stream == null || stream.State == null)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		stream.TotalOut = 0uL;
		stream.TotalIn = 0uL;
		stream.Msg = null;
		stream.DataType = Xceed.Compression.CompressionEngine.Managed.DataTypeValue.Z_UNKNOWN;
		DeflateEngine.DeflateState state = (DeflateEngine.DeflateState)stream.State;
		state.Pending = 0;
		state.PendingOut = 0u;
		if (state.NoHeader < 0)
		{
			state.NoHeader = 0;
		}
		// A raw stream has no header to write, so it skips INIT_STATE.
		state.Status = ((state.NoHeader != 0) ? DeflateEngine.StreamState.BUSY_STATE : DeflateEngine.StreamState.INIT_STATE);
		// Adler restarts at 1, the Adler-32 starting value.
		stream.Adler = 1u;
		state.LastFlush = Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH;
		TreeEncoder.Init(state);
		DeflateEngine.LongestMatchInit(state);
		return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
	}

	/// <summary>
	/// Runs one compression step. It writes the header on the first call, drains queued output,
	/// runs the level's routine over the input and, for Z_FINISH, queues the trailer. It returns
	/// Z_OK while more calls are needed and Z_STREAM_END once everything has been queued and copied
	/// out.
	/// </summary>
	internal static Xceed.Compression.CompressionEngine.Managed.ReturnCode CompressStream(CompressionStream stream, Xceed.Compression.CompressionEngine.Managed.FlushValue flush)
	{
		if (stream == null || stream.State == null || flush > Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH || flush < Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		DeflateEngine.DeflateState state = (DeflateEngine.DeflateState)stream.State;
		// After finishing, only further Z_FINISH calls are accepted.
		if (stream.OutputBuffer == null || (stream.InputBuffer == null && stream.AvailIn != 0u) || (state.Status == DeflateEngine.StreamState.FINISH_STATE && flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH))
		{
			return DeflateEngine.SetErrorMessage(stream, Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR);
		}
		if (stream.AvailOut == 0u)
		{
			return DeflateEngine.SetErrorMessage(stream, Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_BUF_ERROR);
		}
		state.Stream = stream;
		// oldFlush is the previous call's flush mode, used below to reject a call that can make no
		// progress.
		Xceed.Compression.CompressionEngine.Managed.FlushValue oldFlush = state.LastFlush;
		state.LastFlush = flush;
		if (state.Status == DeflateEngine.StreamState.INIT_STATE)
		{
			// Builds the two header bytes: method 8 and WindowBits - 8 go in the first, level bits
			// in bits 6-7 of the second, and the value is then rounded up to a multiple of 31. For
			// WindowBits 15 and level 6: 30720, level flags 2 give 30848, 30848 % 31 is 3, so 28
			// is added for 30876.
			uint header = 8u + (state.WindowBits - 8u << 4) << 8;
			uint levelFlags = (uint)(state.Level - 1 >> 1);
			if (levelFlags > 3u)
			{
				levelFlags = 3u;
			}
			header |= levelFlags << 6;
			// StrStart is non-zero here only if data was placed in the window before the first
			// call. In that case bit 5 is set and the four bytes of Adler follow the header.
			if (state.StrStart != 0u)
			{
				header |= 32u;
			}
			header += 31u - header % 31u;
			state.Status = DeflateEngine.StreamState.BUSY_STATE;
			DeflateEngine.PutShortMSB(state, header);
			if (state.StrStart != 0u)
			{
				DeflateEngine.PutShortMSB(state, stream.Adler >> 16);
				DeflateEngine.PutShortMSB(state, stream.Adler & 65535u);
			}
			// Adler restarts at 1 so the trailer checksum covers only input read from here on.
			stream.Adler = 1u;
		}
		// Queued output from an earlier call goes out first; if it fills the caller's buffer, the
		// call ends there.
		if (state.Pending != 0)
		{
			DeflateEngine.FlushPending(stream);
			if (stream.AvailOut == 0u)
			{
				state.LastFlush = (Xceed.Compression.CompressionEngine.Managed.FlushValue)(-1);
				return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
			}
		}
		else if (stream.AvailIn == 0u && ((flush <= oldFlush && flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)))
		{
			// There is no input and nothing queued, and the flush is no stronger than the last
			// one, so the call could do nothing.
			return DeflateEngine.SetErrorMessage(stream, Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_BUF_ERROR);
		}
		// Once finished, new input cannot be accepted.
		if (state.Status == DeflateEngine.StreamState.FINISH_STATE && stream.AvailIn != 0u)
		{
			return DeflateEngine.SetErrorMessage(stream, Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_BUF_ERROR);
		}
		// A routine runs when there is input or buffered lookahead, or when a flush is asked of an
		// unfinished stream.
		if (stream.AvailIn != 0u || state.Lookahead != 0u || ((flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH && (state.Status != DeflateEngine.StreamState.FINISH_STATE))))
		{
			// -1 matches no BlockState, so an unexpected mode skips every check below.
			DeflateEngine.BlockState blockState = (DeflateEngine.BlockState)(-1);
			switch (DeflateEngine.ConfigurationTable[state.Level].DeflateFunction)
			{
			case DeflateEngine.DeflateMode.deflate_stored:
				blockState = DeflateEngine.DeflateStored(state, flush);
				break;
			case DeflateEngine.DeflateMode.deflate_fast:
				blockState = DeflateEngine.DeflateFast(state, flush);
				break;
			case DeflateEngine.DeflateMode.deflate_slow:
				blockState = DeflateEngine.DeflateSlow(state, flush);
				break;
			}
			if (blockState == DeflateEngine.BlockState.finish_started || blockState == DeflateEngine.BlockState.finish_done)
			{
				state.Status = DeflateEngine.StreamState.FINISH_STATE;
			}
			// need_more and finish_started both mean the caller must call again. A zero AvailOut means
			// output ran out, and the repeat-flush check must not fire on the retry.
			if (blockState == DeflateEngine.BlockState.need_more || blockState == DeflateEngine.BlockState.finish_started)
			{
				if (stream.AvailOut == 0u)
				{
					state.LastFlush = (Xceed.Compression.CompressionEngine.Managed.FlushValue)(-1);
				}
				return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
			}
			if (blockState == DeflateEngine.BlockState.block_done)
			{
				// A partial flush only aligns the bit output. Other flushes append an empty stored
				// block, and a full flush also empties HashHead so no later match reaches back
				// before this point.
				if (flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_PARTIAL_FLUSH)
				{
					TreeEncoder.Align(state);
				}
				else
				{
					TreeEncoder.StoredBlock(state, null, 0, 0u, false);
					if (flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FULL_FLUSH)
					{
						DeflateEngine.ClearHash(state);
					}
				}
				DeflateEngine.FlushPending(stream);
				if (stream.AvailOut == 0u)
				{
					state.LastFlush = (Xceed.Compression.CompressionEngine.Managed.FlushValue)(-1);
					return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
				}
			}
		}
		// Non-finish flushes end here with Z_OK.
		if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
		}
		// A non-zero NoHeader means no header was written, so no trailer follows either.
		if (state.NoHeader != 0)
		{
			// This return is also reached on the call after a trailer that did not fit, since
			// NoHeader is then -1 and the queued bytes were drained above.
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_END;
		}
		// The trailer is the four bytes of Adler, most significant first. Setting NoHeader to -1 keeps it
		// from being written twice; ResetStream turns -1 back into 0.
		DeflateEngine.PutShortMSB(state, stream.Adler >> 16);
		DeflateEngine.PutShortMSB(state, stream.Adler & 65535u);
		DeflateEngine.FlushPending(stream);
		state.NoHeader = -1;
		// If the trailer did not fit, Z_OK asks for another Z_FINISH call to drain it.
		if (state.Pending != 0)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
		}
		return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_END;
	}

	/// <summary>
	/// Drops the buffers and detaches the state. Ending while still in BUSY_STATE returns
	/// Z_DATA_ERROR, INIT_STATE and FINISH_STATE return Z_OK, and any other status returns
	/// Z_STREAM_ERROR without touching anything.
	/// </summary>
	internal static Xceed.Compression.CompressionEngine.Managed.ReturnCode EndCompression(CompressionStream stream)
	{
		if (stream == null || stream.State == null)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		DeflateEngine.StreamState status = ((DeflateEngine.DeflateState)stream.State).Status;
		switch (status)
		{
		case DeflateEngine.StreamState.INIT_STATE:
		case DeflateEngine.StreamState.BUSY_STATE:
		case DeflateEngine.StreamState.FINISH_STATE:
		{
			((DeflateEngine.DeflateState)stream.State).PendingBuf = null;
			((DeflateEngine.DeflateState)stream.State).HashHead = null;
			((DeflateEngine.DeflateState)stream.State).HashPrev = null;
			((DeflateEngine.DeflateState)stream.State).Window = null;
			stream.State = null;
			Xceed.Compression.CompressionEngine.Managed.ReturnCode result;
			if (status != DeflateEngine.StreamState.BUSY_STATE)
			{
				result = Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
			}
			else
			{
				result = Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_DATA_ERROR;
			}
			return result;
		}
		default:
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
	}

	/// <summary>
	/// Changes level and strategy mid-stream after the same range checks as Initialize. If a
	/// Z_PARTIAL_FLUSH is made, its result is what is returned, and the level and strategy are
	/// changed either way.
	/// </summary>
	internal static Xceed.Compression.CompressionEngine.Managed.ReturnCode SetLevelAndStrategy(CompressionStream stream, int level, Xceed.Compression.CompressionEngine.Managed.CompressionStrategy strategy)
	{
		Xceed.Compression.CompressionEngine.Managed.ReturnCode result = Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_OK;
		if (stream == null || stream.State == null)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		DeflateEngine.DeflateState state = (DeflateEngine.DeflateState)stream.State;
		if (level == (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_DEFAULT_COMPRESSION)
		{
			level = 6;
		}
		if (level < (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_NO_COMPRESSION || level > (int)Xceed.Compression.CompressionEngine.Managed.CompressionLevel.Z_BEST_COMPRESSION)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		if (strategy < Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_DEFAULT_STRATEGY || strategy > Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_HUFFMAN_ONLY)
		{
			return Xceed.Compression.CompressionEngine.Managed.ReturnCode.Z_STREAM_ERROR;
		}
		// The pending symbols were gathered by the old match routine, so they are flushed before
		// the routine changes. This is skipped when no input has been read yet (TotalIn is 0).
		if (DeflateEngine.ConfigurationTable[state.Level].DeflateFunction != DeflateEngine.ConfigurationTable[level].DeflateFunction && stream.TotalIn != 0uL)
		{
			result = DeflateEngine.CompressStream(stream, Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_PARTIAL_FLUSH);
		}
		// Tuning values are reloaded only when the level actually changes.
		if (state.Level != level)
		{
			state.Level = level;
			state.MaxLazyMatch = DeflateEngine.ConfigurationTable[level].MaxLazy;
			state.GoodMatch = DeflateEngine.ConfigurationTable[level].GoodLength;
			state.NiceMatch = DeflateEngine.ConfigurationTable[level].NiceLength;
			state.MaxChainLength = DeflateEngine.ConfigurationTable[level].MaxChain;
		}
		state.Strategy = strategy;
		return result;
	}

	/// <summary>
	/// Prepares matching for a new stream: it empties the hash, loads the tuning for Level and
	/// rewinds all window positions to 0.
	/// </summary>
	private static void LongestMatchInit(DeflateEngine.DeflateState state)
	{
		state.WindowBufferSize = 2u * state.WindowSize;
		DeflateEngine.ClearHash(state);
		state.MaxLazyMatch = DeflateEngine.ConfigurationTable[state.Level].MaxLazy;
		state.GoodMatch = DeflateEngine.ConfigurationTable[state.Level].GoodLength;
		state.NiceMatch = DeflateEngine.ConfigurationTable[state.Level].NiceLength;
		state.MaxChainLength = DeflateEngine.ConfigurationTable[state.Level].MaxChain;
		state.StrStart = 0u;
		state.BlockStart = 0;
		state.Lookahead = 0u;
		// 2 is MIN_MATCH - 1, meaning no match yet.
		state.MatchLength = (state.PrevLength = 2u);
		state.MatchAvailable = 0;
		state.InsH = 0u;
	}

	private static Xceed.Compression.CompressionEngine.Managed.ReturnCode SetErrorMessage(CompressionStream stream, Xceed.Compression.CompressionEngine.Managed.ReturnCode code)
	{
		stream.Msg = DeflateEngine.GetErrorMessage(code);
		return code;
	}

	/// <summary>
	/// Queues the low 16 bits of value, high byte first; 30876 becomes 120 then 156.
	/// </summary>
	private static void PutShortMSB(DeflateEngine.DeflateState state, uint value)
	{
		TreeEncoder.PutByte(state, (byte)(value >> 8 & 255u));
		TreeEncoder.PutByte(state, (byte)(value & 255u));
	}

	/// <summary>
	/// Copies as much pending output as AvailOut allows. The rest stays at PendingOut for the next call,
	/// and PendingOut goes back to 0 only once everything has been sent.
	/// </summary>
	private static void FlushPending(CompressionStream stream)
	{
		DeflateEngine.DeflateState state = (DeflateEngine.DeflateState)stream.State;
		uint length = (uint)state.Pending;
		// No more is copied than the caller has room for. With 100 bytes queued and AvailOut 40,
		// 40 bytes go out, PendingOut becomes 40 and Pending 60.
		if (length > stream.AvailOut)
		{
			length = stream.AvailOut;
		}
		if (length == 0u)
		{
			return;
		}
		System.Array.Copy(state.PendingBuf, (long)state.PendingOut, stream.OutputBuffer, (long)stream.NextOut, (long)length);
		stream.NextOut += length;
		state.PendingOut += length;
		stream.TotalOut += length;
		stream.AvailOut -= length;
		state.Pending -= (int)length;
		if (state.Pending == 0)
		{
			state.PendingOut = 0u;
		}
	}

	/// <summary>
	/// Copies input into stored blocks with no matching. All buffered lookahead is taken at once,
	/// and a block is cut at maxBlockSize or once it spans MaxDist bytes. Each cut flushes the
	/// block and returns need_more if output is full.
	/// </summary>
	private static DeflateEngine.BlockState DeflateStored(DeflateEngine.DeflateState state, Xceed.Compression.CompressionEngine.Managed.FlushValue flush)
	{
		// A block holds at most 65535 bytes and must also fit in PendingBuf with 5 bytes to spare;
		// memLevel 8 gives 65536 - 5 = 65531.
		uint maxBlockSize = 65535u;
		if (maxBlockSize > state.PendingBufSize - 5u)
		{
			maxBlockSize = state.PendingBufSize - 5u;
		}
		while (true)
		{
			// The window is refilled when at most one byte is buffered. With no input left,
			// Z_NO_FLUSH waits for more, and any flush leaves the loop to emit the last block.
			if (state.Lookahead <= 1u)
			{
				DeflateEngine.FillWindow(state);
				if (state.Lookahead == 0u && flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH)
				{
					return DeflateEngine.BlockState.need_more;
				}
				if (state.Lookahead == 0u)
				{
					break;
				}
			}
			state.StrStart += state.Lookahead;
			state.Lookahead = 0u;
			uint maxStart = (uint)state.BlockStart + maxBlockSize;
			// Bytes beyond maxStart go back to Lookahead for the next block. For BlockStart 0,
			// maxStart 65531 and StrStart 70000, this gives Lookahead 4469 and StrStart 65531.
			if (state.StrStart == 0u || state.StrStart >= maxStart)
			{
				state.Lookahead = state.StrStart - maxStart;
				state.StrStart = maxStart;
				DeflateEngine.FlushBlockOnly(state, false);
				if (state.Stream.AvailOut == 0u)
				{
					return DeflateEngine.BlockState.need_more;
				}
			}
			// FillWindow slides only once StrStart reaches WindowSize + MaxDist, so a block start
			// within MaxDist of StrStart is then at or above WindowSize and stays non-negative
			// after the slide.
			if ((long)state.StrStart - state.BlockStart >= (long)state.MaxDist)
			{
				DeflateEngine.FlushBlockOnly(state, false);
				if (state.Stream.AvailOut == 0u)
				{
					return DeflateEngine.BlockState.need_more;
				}
			}
		}
		// Input is exhausted and a flush was asked for. What is left is emitted, marked last for
		// Z_FINISH, and the result depends on whether output space remains.
		DeflateEngine.FlushBlockOnly(state, flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH);
		if (state.Stream.AvailOut != 0u)
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.block_done;
			}
			return DeflateEngine.BlockState.finish_done;
		}
		else
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.need_more;
			}
			return DeflateEngine.BlockState.finish_started;
		}
	}

	/// <summary>
	/// Greedy compression: at each position the longest chain match is taken at once, and otherwise
	/// a literal is emitted. It returns need_more when input or output runs short, and it flushes a
	/// block whenever Tally reports the symbol buffer full.
	/// </summary>
	private static DeflateEngine.BlockState DeflateFast(DeflateEngine.DeflateState state, Xceed.Compression.CompressionEngine.Managed.FlushValue flush)
	{
		uint hashHead = 0u;
		bool mustFlush = false;
		while (true)
		{
			// At least MinLookahead bytes are kept ahead so a full-length comparison stays within
			// read data. Short of that and without a flush, the routine waits for more input.
			if (state.Lookahead < state.MinLookahead)
			{
				DeflateEngine.FillWindow(state);
				if (state.Lookahead < state.MinLookahead && flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH)
				{
					return DeflateEngine.BlockState.need_more;
				}
				if (state.Lookahead == 0u)
				{
					break;
				}
			}
			// Hashing reads two bytes past StrStart, so it needs MIN_MATCH bytes buffered.
			if (state.Lookahead >= (uint)DeflateEngine.TreeConstants.MIN_MATCH)
			{
				DeflateEngine.InsertString(state, state.StrStart, ref hashHead);
			}
			// 0 is an empty chain, and a head farther back than MaxDist is out of reach.
			// Z_HUFFMAN_ONLY never searches, which leaves only literals.
			if (hashHead != 0u && state.StrStart - hashHead <= state.MaxDist)
			{
				if (state.Strategy != Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_HUFFMAN_ONLY)
				{
					state.MatchLength = DeflateEngine.LongestMatch(state, hashHead);
				}
			}
			if (state.MatchLength >= (uint)DeflateEngine.TreeConstants.MIN_MATCH)
			{
				// Lengths are stored minus MIN_MATCH, so lengths 3 to 258 fit in a byte as 0 to
				// 255.
				DeflateEngine.TallyDistance(state, state.StrStart - state.MatchStart, state.MatchLength - (uint)DeflateEngine.TreeConstants.MIN_MATCH, ref mustFlush);
				state.Lookahead -= state.MatchLength;
				// Short matches hash every covered position. MatchLength is lowered first because
				// StrStart is already inserted: a length-4 match inserts the next three positions,
				// and the final step moves StrStart 4 in all and leaves MatchLength 0.
				if (state.MatchLength <= state.MaxLazyMatch && state.Lookahead >= (uint)DeflateEngine.TreeConstants.MIN_MATCH)
				{
					state.MatchLength -= 1u;
					do
					{
						state.StrStart += 1u;
						DeflateEngine.InsertString(state, state.StrStart, ref hashHead);
					}
					while ((state.MatchLength -= 1u) != 0u);
					state.StrStart += 1u;
				}
				else
				{
					// Long matches skip hashing their interior. InsH is reseeded from the two
					// bytes at the new StrStart so the next insert hashes a proper triple.
					state.StrStart += state.MatchLength;
					state.MatchLength = 0u;
					state.InsH = state.Window[(int)state.StrStart];
					DeflateEngine.UpdateHash(state, ref state.InsH, state.Window[(int)(state.StrStart + 1u)]);
				}
			}
			else
			{
				DeflateEngine.TallyLiteral(state, state.Window[(int)state.StrStart], ref mustFlush);
				state.Lookahead -= 1u;
				state.StrStart += 1u;
			}
			// Tally reported the symbol buffer full.
			if (mustFlush)
			{
				DeflateEngine.FlushBlockOnly(state, false);
				if (state.Stream.AvailOut == 0u)
				{
					return DeflateEngine.BlockState.need_more;
				}
			}
		}
		// Input ran out with a flush pending, so the rest is emitted, marked last for Z_FINISH.
		DeflateEngine.FlushBlockOnly(state, flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH);
		if (state.Stream.AvailOut != 0u)
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.block_done;
			}
			return DeflateEngine.BlockState.finish_done;
		}
		else
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.need_more;
			}
			return DeflateEngine.BlockState.finish_started;
		}
	}

	/// <summary>
	/// Lazy compression: the match found at a position is held for one step and emitted only if the
	/// next position does not find a longer one. When the held match loses, the byte it started at
	/// becomes a literal.
	/// </summary>
	private static DeflateEngine.BlockState DeflateSlow(DeflateEngine.DeflateState state, Xceed.Compression.CompressionEngine.Managed.FlushValue flush)
	{
		uint hashHead = 0u;
		bool mustFlush = false;
		while (true)
		{
			if (state.Lookahead < state.MinLookahead)
			{
				DeflateEngine.FillWindow(state);
				if (state.Lookahead < state.MinLookahead && flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_NO_FLUSH)
				{
					return DeflateEngine.BlockState.need_more;
				}
				if (state.Lookahead == 0u)
				{
					break;
				}
			}
			if (state.Lookahead >= (uint)DeflateEngine.TreeConstants.MIN_MATCH)
			{
				DeflateEngine.InsertString(state, state.StrStart, ref hashHead);
			}
			// The match from the previous position becomes the held one, and the search at
			// StrStart starts from no match.
			state.PrevLength = state.MatchLength;
			state.PrevMatch = state.MatchStart;
			state.MatchLength = (uint)DeflateEngine.TreeConstants.MIN_MATCH - 1u;
			// The search is skipped when the held match already reaches MaxLazyMatch.
			if (hashHead != 0u && state.PrevLength < state.MaxLazyMatch && state.StrStart - hashHead <= state.MaxDist)
			{
				if (state.Strategy != Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_HUFFMAN_ONLY)
				{
					state.MatchLength = DeflateEngine.LongestMatch(state, hashHead);
				}
				// Short matches are dropped under Z_FILTERED, and a length-3 match more than
				// TOO_FAR (4096) back is always dropped.
				if (state.MatchLength <= 5u)
				{
					if (state.Strategy == Xceed.Compression.CompressionEngine.Managed.CompressionStrategy.Z_FILTERED || (state.MatchLength == (uint)DeflateEngine.TreeConstants.MIN_MATCH && state.StrStart - state.MatchStart > (uint)DeflateEngine.TreeConstants.TOO_FAR))
					{
						state.MatchLength = (uint)DeflateEngine.TreeConstants.MIN_MATCH - 1u;
					}
				}
			}
			// The held match, which starts at StrStart - 1, is at least as long as the new one, so
			// it is emitted. maxInsert is the last position with three bytes buffered.
			if (state.PrevLength >= (uint)DeflateEngine.TreeConstants.MIN_MATCH && state.MatchLength <= state.PrevLength)
			{
				uint maxInsert = state.StrStart + state.Lookahead - (uint)DeflateEngine.TreeConstants.MIN_MATCH;
				DeflateEngine.TallyDistance(state, state.StrStart - 1u - state.PrevMatch, state.PrevLength - (uint)DeflateEngine.TreeConstants.MIN_MATCH, ref mustFlush);
				// One byte of the held match was already taken from Lookahead on the previous
				// step. For PrevLength 5, Lookahead drops by 4, the loop hashes StrStart + 1 to
				// StrStart + 3, and StrStart ends 4 ahead, just past the match.
				state.Lookahead -= state.PrevLength - 1u;
				state.PrevLength -= 2u;
				do
				{
					state.StrStart += 1u;
					if (state.StrStart <= maxInsert)
					{
						DeflateEngine.InsertString(state, state.StrStart, ref hashHead);
					}
				}
				while ((state.PrevLength -= 1u) != 0u);
				state.MatchAvailable = 0;
				state.MatchLength = (uint)DeflateEngine.TreeConstants.MIN_MATCH - 1u;
				state.StrStart += 1u;
				if (mustFlush)
				{
					DeflateEngine.FlushBlockOnly(state, false);
					if (state.Stream.AvailOut == 0u)
					{
						return DeflateEngine.BlockState.need_more;
					}
				}
			}
			else
			{
				// The previous byte's match lost or never existed, so that byte is emitted as a
				// literal and the current position is held instead.
				if (state.MatchAvailable != 0)
				{
					DeflateEngine.TallyLiteral(state, state.Window[(int)(state.StrStart - 1u)], ref mustFlush);
					if (mustFlush)
					{
						DeflateEngine.FlushBlockOnly(state, false);
					}
					state.StrStart += 1u;
					state.Lookahead -= 1u;
					if (state.Stream.AvailOut == 0u)
					{
						return DeflateEngine.BlockState.need_more;
					}
				}
				else
				{
					// No byte is owed yet, so this one is held and the next position is examined.
					state.MatchAvailable = 1;
					state.StrStart += 1u;
					state.Lookahead -= 1u;
				}
			}
		}
		// A byte still held at the end is emitted as a literal.
		if (state.MatchAvailable != 0)
		{
			DeflateEngine.TallyLiteral(state, state.Window[(int)(state.StrStart - 1u)], ref mustFlush);
			state.MatchAvailable = 0;
		}
		DeflateEngine.FlushBlockOnly(state, flush == Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH);
		if (state.Stream.AvailOut == 0u)
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.need_more;
			}
			return DeflateEngine.BlockState.finish_started;
		}
		else
		{
			if (flush != Xceed.Compression.CompressionEngine.Managed.FlushValue.Z_FINISH)
			{
				return DeflateEngine.BlockState.block_done;
			}
			return DeflateEngine.BlockState.finish_done;
		}
	}

	/// <summary>
	/// Reads input into Window after the buffered bytes until MinLookahead bytes are ahead or input
	/// runs out. When StrStart gets near the end, it first slides the window down by WindowSize.
	/// </summary>
	private static void FillWindow(DeflateEngine.DeflateState state)
	{
		do
		{
			uint more;
			if (0u == (more = state.WindowBufferSize - state.Lookahead - state.StrStart) && 0u == state.StrStart && 0u == state.Lookahead)
			{
				more = state.WindowSize;
			}
			else if (4294967295u == more)
			{
				more -= 1u;
			}
			else if (state.StrStart >= state.WindowSize + state.MaxDist)
			{
				System.Array.Copy(state.Window, (long)state.WindowSize, state.Window, 0L, (long)state.WindowSize);
				state.MatchStart -= state.WindowSize;
				state.StrStart -= state.WindowSize;
				state.BlockStart -= (int)state.WindowSize;
				uint count = state.HashSize;
				uint position = count;
				do
				{
					uint entry = state.HashHead[(int)(position -= 1u)];
					state.HashHead[(int)position] = (ushort)((entry >= state.WindowSize) ? (entry - state.WindowSize) : 0u);
				}
				while ((count -= 1u) != 0u);
				count = state.WindowSize;
				position = count;
				do
				{
					uint entry = state.HashPrev[(int)(position -= 1u)];
					state.HashPrev[(int)position] = (ushort)((entry >= state.WindowSize) ? (entry - state.WindowSize) : 0u);
				}
				while ((count -= 1u) != 0u);
				more += state.WindowSize;
			}
			if (state.Stream.AvailIn != 0u)
			{
				// more is the free space after StrStart + Lookahead.
				uint bytesRead = (uint)DeflateEngine.ReadBuffer(state.Stream, state.Window, state.StrStart + state.Lookahead, more);
				state.Lookahead += bytesRead;
				// InsH is seeded from the first two bytes at StrStart, so InsertString, which adds
				// the third, hashes a whole triple.
				if (state.Lookahead >= (uint)DeflateEngine.TreeConstants.MIN_MATCH)
				{
					state.InsH = state.Window[(int)state.StrStart];
					DeflateEngine.UpdateHash(state, ref state.InsH, state.Window[(int)(state.StrStart + 1u)]);
				}
			}
		}
		while (state.Lookahead < state.MinLookahead && state.Stream.AvailIn != 0u);
	}

	/// <summary>
	/// Records one symbol in PendingBuf and counts it in the trees. Distance 0 marks a literal;
	/// otherwise the symbol is a match with the given stored length. The distance goes high byte
	/// first into the two-byte area, and the length or literal goes into the one-byte area.
	/// </summary>
	private static bool Tally(DeflateEngine.DeflateState state, uint distance, uint lengthOrLiteral)
	{
		state.PendingBuf[state.SymBufStart + (long)(state.SymNext * 2u)] = (byte)(distance >> 8);
		state.PendingBuf[state.SymBufStart + (long)(state.SymNext * 2u) + 1L] = (byte)(distance & 255u);
		state.PendingBuf[state.SymBufOffset + (long)state.SymNext++] = (byte)lengthOrLiteral;
		if (distance == 0u)
		{
			state.DynLTree[(int)lengthOrLiteral].Freq += 1;
		}
		else
		{
			state.Matches += 1u;
			// A match counts in DynLTree under its LengthCode + LITERALS + 1, and in DynDTree
			// under the code of distance - 1.
			distance -= 1u;
			int code = (int)TreeEncoder.LengthCode[(int)lengthOrLiteral];
			state.DynLTree[code + (int)DeflateEngine.TreeConstants.LITERALS + 1].Freq += 1;
			state.DynDTree[(int)TreeEncoder.DistanceCode(distance)].Freq += 1;
		}
		// The buffer is full at LitBufSize - 1 symbols; with LitBufSize 16384 that is 16383, and
		// the caller then flushes a block.
		return state.SymNext == state.LitBufSize - 1u;
	}

	/// <summary>
	/// Walks the hash chain from curMatch, comparing each earlier position with StrStart, and
	/// returns the best length capped at Lookahead. MatchStart is set only when a longer match is
	/// found. Only matches longer than PrevLength count, at most chainLength links are followed,
	/// and the walk stops once niceMatch is reached.
	/// </summary>
	private static uint LongestMatch(DeflateEngine.DeflateState state, uint curMatch)
	{
		uint chainLength = state.MaxChainLength;
		uint scan = state.StrStart;
		int bestLength = (int)state.PrevLength;
		int niceMatch = state.NiceMatch;
		// Positions at or below limit are too far back. Since limit is never negative, a 0 link
		// always ends the walk.
		uint limit = (state.StrStart > state.MaxDist) ? (state.StrStart - state.MaxDist) : 0u;
		uint windowMask = state.WindowMask;
		uint strEnd = state.StrStart + state.MaxMatch;
		// The bytes at bestLength - 1 and bestLength are checked first, because a candidate that
		// differs there cannot beat the current best.
		byte scanEnd1 = state.Window[(long)scan + bestLength - 1L];
		byte scanEnd = state.Window[(long)scan + bestLength];
		// A held match of GoodMatch or more quarters the chain search.
		if (state.PrevLength >= state.GoodMatch)
		{
			chainLength >>= 2;
		}
		// No match longer than the buffered bytes is sought.
		if (niceMatch > state.Lookahead)
		{
			niceMatch = (int)state.Lookahead;
		}
		do
		{
			uint match = curMatch;
			if (state.Window[(long)match + bestLength] == scanEnd && state.Window[(long)match + bestLength - 1L] == scanEnd1 && state.Window[(int)match] == state.Window[(int)scan] && state.Window[(int)(match += 1u)] == state.Window[(int)scan + 1])
			{
				// The unrolled loop compares eight bytes per test until a mismatch or strEnd, at
				// most MaxMatch bytes from StrStart.
				scan += 2u;
				match += 1u;
				while (state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& state.Window[(int)(scan += 1u)] == state.Window[(int)(match += 1u)]
					&& scan < strEnd)
				{
				}
				// length is how far scan got past StrStart; scan is then rewound to StrStart.
				int length = (int)(state.MaxMatch - (strEnd - scan));
				scan = strEnd - state.MaxMatch;
				if (length > bestLength)
				{
					state.MatchStart = curMatch;
					bestLength = length;
					if (length >= niceMatch)
					{
						break;
					}
					scanEnd1 = state.Window[(long)scan + bestLength - 1L];
					scanEnd = state.Window[(long)scan + bestLength];
				}
			}
			curMatch = state.HashPrev[(int)(curMatch & windowMask)];
			if (curMatch <= limit)
			{
				break;
			}
		}
		while ((chainLength -= 1u) != 0u);
		// The comparison can run into bytes beyond Lookahead, so the result is capped.
		if (bestLength <= state.Lookahead)
		{
			return (uint)bestLength;
		}
		return state.Lookahead;
	}

	/// <summary>
	/// Moves up to size bytes of input into buffer at start and advances the input counters. It
	/// returns the count, or 0 when no input is available.
	/// </summary>
	private static int ReadBuffer(CompressionStream stream, byte[] buffer, uint start, uint size)
	{
		uint length = stream.AvailIn;
		if (length > size)
		{
			length = size;
		}
		if (length == 0u)
		{
			return 0;
		}
		stream.AvailIn -= length;
		// Only a stream with a header (NoHeader 0) updates Adler, because only such a stream writes it in
		// the header and trailer.
		if (((DeflateEngine.DeflateState)stream.State).NoHeader == 0)
		{
			stream.Adler = Checksum.Adler32(stream.Adler, stream.InputBuffer, stream.NextIn, length);
		}
		System.Array.Copy(stream.InputBuffer, (long)stream.NextIn, buffer, (long)start, (long)length);
		stream.NextIn += length;
		stream.TotalIn += length;
		return (int)length;
	}

	/// <summary>
	/// Empties every chain by zeroing HashHead. Links left in HashPrev are overwritten when their
	/// position is inserted again, so old chains cannot be reached.
	/// </summary>
	private static void ClearHash(DeflateEngine.DeflateState state)
	{
		state.HashHead[(int)(state.HashSize - 1u)] = 0;
		for (int i = 0; i < state.HashHead.Length; i++)
		{
			state.HashHead[i] = 0;
		}
	}

	/// <summary>
	/// Hands the bytes from BlockStart to StrStart to TreeEncoder as one block, starts the next
	/// block at StrStart and copies out as much as output room allows. A negative BlockStart means
	/// the block's start slid out of the window, so no window is passed.
	/// </summary>
	private static void FlushBlockOnly(DeflateEngine.DeflateState state, bool lastBlock)
	{
		TreeEncoder.FlushBlock(state, (state.BlockStart >= 0) ? state.Window : null, state.BlockStart, (uint)((long)state.StrStart - state.BlockStart), lastBlock);
		state.BlockStart = (int)state.StrStart;
		DeflateEngine.FlushPending(state.Stream);
	}

	/// <summary>
	/// WindowSize - MIN_LOOKAHEAD: a window of 32768 gives 32506, and the smallest window, 512,
	/// gives 250.
	/// </summary>
	private static uint GetMaxDistance(DeflateEngine.DeflateState state)
	{
		return state.WindowSize - (uint)DeflateEngine.TreeConstants.MIN_LOOKAHEAD;
	}

	/// <summary>
	/// Shifts the hash left by HashShift, XORs in the new byte and masks the result to HashBits.
	/// With HashShift 5 and HashMask 32767, h becomes ((h &lt;&lt; 5) ^ value) &amp; 32767.
	/// </summary>
	private static void UpdateHash(DeflateEngine.DeflateState state, ref uint hash, byte value)
	{
		hash = (hash << (int)state.HashShift ^ value) & state.HashMask;
	}

	private static void TallyLiteral(DeflateEngine.DeflateState state, byte literal, ref bool mustFlush)
	{
		mustFlush = DeflateEngine.Tally(state, 0u, literal);
	}

	private static void TallyDistance(DeflateEngine.DeflateState state, uint distance, uint length, ref bool mustFlush)
	{
		mustFlush = DeflateEngine.Tally(state, distance, length);
	}

	private static string GetErrorMessage(Xceed.Compression.CompressionEngine.Managed.ReturnCode code)
	{
		return DeflateEngine.ErrorMessages[2 - (int)code];
	}

	/// <summary>
	/// Adds the byte at position + 2 to InsH, so the hash covers the three bytes from position,
	/// then pushes position onto that hash's chain. hashHead receives the previous head, the
	/// nearest earlier position with the same hash, which callers pass to LongestMatch. Three bytes
	/// must be buffered at position.
	/// </summary>
	private static uint InsertString(DeflateEngine.DeflateState state, uint position, ref uint hashHead)
	{
		DeflateEngine.UpdateHash(state, ref state.InsH, state.Window[(int)(position + 2u)]);
		hashHead = state.HashPrev[(int)(position & state.WindowMask)] = state.HashHead[(int)state.InsH];
		return state.HashHead[(int)state.InsH] = (ushort)position;
	}
}
