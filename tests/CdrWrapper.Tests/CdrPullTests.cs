/*
 * Tests CdrPull against a BCM folder that the constructor builds in a fresh temporary directory,
 * holding a users file and two CDR files of 5000 and 12 bytes. Pulls go into a separate folder,
 * and the tests check the result names, the progress events, the statistics and the file time
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CdrWrapper.Tests
{
	// Each test lays out its own BCM folder, 127.0.0.1, under a new current directory; the
	// stand-in finds it there. The tests share the static FilePulled event and the stand-in's
	// state, so they stay in this one class, which xunit runs one test at a time.
	public class CdrPullTests
	{
		private readonly string _root;
		private readonly string _folder;

		public CdrPullTests()
		{
			// A random name keeps each test's files apart, since xunit builds a new instance for
			// every test.
			_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			_folder = Path.Combine(_root, "pulled");
			Directory.CreateDirectory(Path.Combine(_root, "127.0.0.1", "cdr"));
			Directory.CreateDirectory(_folder);
			// These credentials match the ones the tests pass, so a different password is expected
			// to give CDRP_ACCESS_DENIED.
			File.WriteAllText(Path.Combine(_root, "127.0.0.1", "users"), "admin secret\n");
			// The two sizes, 5000 and 12, feed every total below: 5012 bytes in all and an average
			// of 2506.
			File.WriteAllText(Path.Combine(_root, "127.0.0.1", "cdr", "a.cdr"), new string('a', 5000));
			File.WriteAllText(Path.Combine(_root, "127.0.0.1", "cdr", "b.cdr"), "short record");
			Directory.SetCurrentDirectory(_root);
		}

		/// <summary>
		/// Derives from CdrPull to call RangePrepareBCM and to read the transfer size it leaves in
		/// _pullTransferSize.
		/// </summary>
		private class RangePull : CdrPull
		{
			public RangePull() : base("127.0.0.1", "admin", "secret") {}

			public CdrPullResult Prepare(DateTime start, DateTime end, out uint size)
			{
				CdrPullResult result = RangePrepareBCM(start, end, false, false);
				size = _pullTransferSize;
				return result;
			}
		}

		[Fact]
		public void DateTimeToFiletimeSplitsTheTicksIntoHalves()
		{
			// The value must survive the round trip, so its low 32 bits and high 32 bits land in
			// the two halves.
			FILETIME time = CdrPull.DateTimeToFiletime(DateTime.FromFileTimeUtc(0x01D0000012345678));

			Assert.Equal(0x12345678u, time.dwLowDateTime);
			Assert.Equal(0x01D00000u, time.dwHighDateTime);
		}

		[Fact]
		public void GetDataPullsEveryFileAndReportsItsProgress()
		{
			List<FilePulledEventArgs> events = new List<FilePulledEventArgs>();
			FilePulledEventHandler handler = delegate(object o, FilePulledEventArgs e) { events.Add(e); };
			// The handler is removed in finally so it does not keep collecting events in later
			// tests.
			CdrPull.FilePulled += handler;
			try
			{
				Assert.Equal("CDRP_NO_ERROR", new CdrPull("127.0.0.1", "admin", "secret").GetData(_folder));
			}
			finally
			{
				CdrPull.FilePulled -= handler;
			}

			Assert.Equal(new string('a', 5000), File.ReadAllText(Path.Combine(_folder, "a.cdr")));
			Assert.Equal("short record", File.ReadAllText(Path.Combine(_folder, "b.cdr")));
			// FindLast takes each file's final event, the one whose counts are complete.
			FilePulledEventArgs lastOfA = events.FindLast(e => e.mFileName == "a.cdr");
			FilePulledEventArgs lastOfB = events.FindLast(e => e.mFileName == "b.cdr");
			Assert.Equal(5000u, lastOfA.mTransferredSizeInFile);
			Assert.Equal(5000u, lastOfA.mTransferredFileSize);
			Assert.Equal(12u, lastOfB.mTransferredSizeInFile);
			// 5000 + 12 = 5012 bytes across both files.
			Assert.Equal(5012u, events[events.Count - 1].mTransferredSizeInTotal);
			Assert.All(events, e => Assert.Equal(5012u, e.mTotalTransferredSize));
		}

		[Fact]
		public void GetDataNamesWhatWentWrong()
		{
			Assert.Equal("CDRP_ACCESS_DENIED", new CdrPull("127.0.0.1", "admin", "wrong").GetData(_folder));
			Assert.Equal("CDRP_NO_RESPONSE_FROM_FAR_END", new CdrPull("127.0.0.2", "admin", "secret").GetData(_folder));
			Assert.Equal("CDRP_BAD_PARAMETER",
				new CdrPull("127.0.0.1", "admin", "secret").GetData(Path.Combine(_root, "missing")));
		}

		[Fact]
		public void GetStatsFromBCMCountsGoodAndFailedPulls()
		{
			CdrPull pull = new CdrPull("127.0.0.1", "admin", "secret");
			pull.GetData(_folder);
			// The missing folder makes this pull fail with CDRP_BAD_PARAMETER, giving one success
			// and one failure.
			pull.GetData(Path.Combine(_root, "missing"));

			CDRPullStatistics stats = pull.GetStatsFromBCM();

			Assert.Equal(1u, stats.numSuccesses);
			Assert.Equal(1u, stats.numFailures);
			Assert.Equal(2u, stats.totalNumFilesTransferred);
			Assert.Equal(5000u, stats.largestFile);
			Assert.Equal(12u, stats.smallestFile);
			// 5012 bytes over 2 files gives 2506.
			Assert.Equal(2506u, stats.avgTransferSize);
			// The reason is stored as the enum's number as text, not its name.
			Assert.Equal(((int)CdrPullResult.CDRP_BAD_PARAMETER).ToString(), stats.mrFailReason);
			Assert.NotEmpty(stats.mrSuccessTime);
		}

		[Fact]
		public void RangePrepareBCMPreparesOnlyTheFilesWrittenInTheRange()
		{
			DateTime written = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
			// Only b.cdr gets a write time inside the two-minute window, and a.cdr keeps its
			// current one, so the prepared size is 12 bytes.
			File.SetLastWriteTimeUtc(Path.Combine(_root, "127.0.0.1", "cdr", "b.cdr"), written);
			uint size;

			CdrPullResult result = new RangePull().Prepare(written.AddMinutes(-1), written.AddMinutes(1), out size);

			Assert.Equal(CdrPullResult.CDRP_NO_ERROR, result);
			Assert.Equal(12u, size);
		}
	}
}
