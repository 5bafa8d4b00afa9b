/*
 * Pulls the CDR files of the BCM named on the command line into the given folder, printing each
 * progress event and the result, then prints every statistics field by reflection.
 */
using System;
using System.Reflection;

namespace CdrWrapper.Examples
{
	// Pulls the CDR files of one BCM into a folder, then prints the BCM's statistics.
	public class Pull
	{
		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.WriteLine("usage: Pull <address> <user> <password> <folder>");
				return 1;
			}

			CdrPull cdrPull = new CdrPull(args[0], args[1], args[2]);
			// The event is static, so the handler is attached on the class and not on cdrPull.
			CdrPull.FilePulled += delegate(object o, FilePulledEventArgs e)
			{
				Console.WriteLine("{0}: {1} of {2} bytes, {3} of {4} in all", e.mFileName,
					e.mTransferredSizeInFile, e.mTransferredFileSize, e.mTransferredSizeInTotal, e.mTotalTransferredSize);
			};
			Console.WriteLine(cdrPull.GetData(args[3]));

			CDRPullStatistics stats = cdrPull.GetStatsFromBCM();
			// Public fields are listed by reflection, so fields added to CDRPullStatistics print
			// without changes here.
			foreach (FieldInfo field in typeof(CDRPullStatistics).GetFields())
				Console.WriteLine("{0}: {1}", field.Name, field.GetValue(stats));
			return 0;
		}
	}
}
