/*
 * Wraps a native library's exported functions, which all take a device IP address, user ID and
 * password, and exposes them through instance methods that read those three values from fields.
 * GetData runs a fixed sequence: PrepareBCM stores a transfer size in _pullTransferSize, GetFiles
 * passes that size back to native code together with a progress callback, and Finish is then told
 * the GetFiles result. Native progress calls arrive in Pull_Callback, which raises the static
 * FilePulled event shared by every instance. Statistics come back by filling a fixed-layout struct
 * through an unmanaged buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace CdrWrapper
{
	public class CdrPull
	{
		/// <summary>
		/// Passed to every native call; the parameterless constructor leaves these null until the
		/// properties set them.
		/// </summary>
		protected string _bcmIP;
		protected string _username;
		protected string _password;	

		public CdrPull()
		{
		}

		public CdrPull(String mIP, String mUserName, String mPassword)
		{
			_bcmIP = mIP;
			_username = mUserName;
			_password = mPassword;
		}

		public string IPAddress
		{
			get {return _bcmIP; }
			set {_bcmIP = value; }
		}

		public string Username
		{
			get {return _username; }
			set {_username = value; }
		}

		public string Password
		{
			get {return _password; }
			set {_password = value; }
		}

		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_PrepareBCM(
			string ipAddress,
			string userID,
			string password,
			[MarshalAs(UnmanagedType.I1)] bool deleteWhenDone,
			[MarshalAs(UnmanagedType.I1)] bool zipBeforeTransfer,
			ref UInt32 pullTransferSize);

		protected CdrPullResult PrepareBCM(bool mDeleteWhenDone, bool mZipBeforeTransfer)
		{
			// The ref writes the size reported by native code into _pullTransferSize, and GetData
			// reads that field later.
			int rc = CDRPull_PrepareBCM(
				_bcmIP, 
				_username, 
				_password, 
				mDeleteWhenDone, 
				mZipBeforeTransfer,
				ref _pullTransferSize);

			// Any int is accepted by the cast, so a code outside the enum, such as 25, survives
			// and later prints as "25".
			CdrPullResult myRc = (CdrPullResult)rc;
			return myRc;
		}

		/// <summary>
		/// Written only by the prepare calls. GetData casts it to int and GetFiles casts it back;
		/// unchecked casts keep the bits, so 3,000,000,000 becomes -1,294,967,296 and then
		/// 3,000,000,000 again.
		/// </summary>
		protected UInt32 _pullTransferSize = 0;

		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_GetFiles(
			string ipAddress,
			string userID,
			string password,
			string destinationFolder,
			UInt32 totalTransferSize,
			[MarshalAs(UnmanagedType.FunctionPtr)] CALLBACKFTPTRANSFER callbackFtpTransfer,
			IntPtr applicationData);
			
		protected CdrPullResult GetFiles(
			string mDestinationFolder,
			int mTotalTransferSize,
			CALLBACKFTPTRANSFER transFunction)

		{
			// new IntPtr() is zero, so native code receives a zero application-data pointer;
			// Pull_Callback does not read it.
			IntPtr appData = new IntPtr();
			
			int rc = CDRPull_GetFiles(
				_bcmIP, 
				_username, 
				_password,
				mDestinationFolder,
				(UInt32)mTotalTransferSize,
				transFunction,	
				appData);

			CdrPullResult myRc = (CdrPullResult)rc;
			return myRc;
		}


		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_Finish(
			string ipAddress,
			string userID,
			string password,
			int returnCode,
			string message);

		protected CdrPullResult Finish(int mReturnCode)
		{
			string message = "";

			int rc = CDRPull_Finish(
				_bcmIP, 
				_username, 
				_password, 
				mReturnCode, 
				message);

			CdrPullResult myRc = (CdrPullResult)rc;
			return myRc;
		}

		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_RangePrepareBCM(
		string ipAddress,
			string userID,
			string password,
			[MarshalAs(UnmanagedType.I1)] bool deleteWhenDone,
			[MarshalAs(UnmanagedType.I1)] bool zipBeforeTransfer,
			FILETIME startTime,
			FILETIME stopTime,
			ref UInt32 pullTransferSize);

		protected CdrPullResult RangePrepareBCM(System.DateTime mStartDate, 
			System.DateTime mEndDate,
			bool mDeleteWhenDone, 
			bool mZipBeforeTransfer)
		{
			// ToFileTime converts to UTC first, treating Unspecified kinds as local time.
			FILETIME myStartTime = DateTimeToFiletime(mStartDate);
			FILETIME myEndTime = DateTimeToFiletime(mEndDate);

			int rc = CDRPull_RangePrepareBCM(_bcmIP, 
				_username, 
				_password, 
				mDeleteWhenDone, 
				mZipBeforeTransfer, 
				myStartTime, 
				myEndTime, 
				ref _pullTransferSize);

			CdrPullResult myRc = (CdrPullResult)rc;
			return myRc;
		}

		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_GetStatistics(
			string ipAddress,
			string userID,
			string password,
			IntPtr statistics);	
		
		protected CDRPullStatistics GetStatistics()
		{
			IntPtr unmanagedStats = new IntPtr();
			CDRPullStatistics stats = new CDRPullStatistics();

			// ByValTStr fields are copied into fixed-size buffers of 128 or 104 characters, so
			// each string is pre-sized to its buffer length before StructureToPtr runs.
			stats.mrSuccessTime = new string('\0',128);
			stats.mrFailureTime = new string('\0',128);
			stats.mrFailReason = new string('\0',128);
			stats.padding = new string('\0',104);

			// Allocate unmanaged memory to represent the statistics
			int nStructSize = System.Runtime.InteropServices.Marshal.SizeOf(stats);
			// With the default ANSI sequential layout the struct takes 3×128 + 6×4 + 104 = 512
			// bytes.
			unmanagedStats = Marshal.AllocHGlobal(nStructSize);

			// Create unmanaged copy of the statistics
			Marshal.StructureToPtr(stats, unmanagedStats, true);

			int rc = CDRPull_GetStatistics(_bcmIP, _username, _password, unmanagedStats);

			// Reads back the block the native call filled in, then frees it; the managed copy
			// returned does not point into that memory.
			stats = (CDRPullStatistics)Marshal.PtrToStructure(unmanagedStats, typeof(CDRPullStatistics));
			Marshal.FreeHGlobal(unmanagedStats);

			return stats;
		}

		protected int ClearStatistics()
		{
			return 0;

		}


		[DllImport("CDRPull.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
		public static extern int CDRPull_Debug(
			bool changeTo);
			
		protected void Debug(bool mDebugMode)
		{
			// Without a MarshalAs attribute the bool is marshalled as a 4-byte Win32 BOOL, unlike
			// the one-byte bools of the other imports.
			CDRPull_Debug(mDebugMode);
		}	
		
		protected string ErrorText(int mErrorCode)
		{
			return "";
		}

		public string GetData(string mLogFolder)
		{
			// Both flags are false, so files are neither deleted nor zipped. If preparation fails,
			// for example with code 3, the result is "CDRP_NOT_READY", and neither GetFiles nor
			// Finish runs.
			CdrPullResult result = PrepareBCM(false, false);
			
			if(result == CdrPullResult.CDRP_NO_ERROR)
			{
				CALLBACKFTPTRANSFER callBack = new CALLBACKFTPTRANSFER(Pull_Callback);

				CdrPullResult filesResult = GetFiles(mLogFolder, (int)_pullTransferSize, callBack);

				// Finish runs whatever GetFiles returned, error or not. GetFiles' error, if any, is
				// the value returned to the caller; else Finish's own code.
				CdrPullResult finishResult = Finish((int)filesResult);
				
				// Returns the enum name as text, not a number, unless the code is outside the
				// enum.
				return (filesResult != CdrPullResult.CDRP_NO_ERROR ? filesResult : finishResult).ToString();
			}
			else
				return result.ToString();
		}

		public CDRPullStatistics GetStatsFromBCM()
		{
			// Debug mode is switched on while statistics are fetched, and off again after.
			Debug(true);
			CDRPullStatistics stats = GetStatistics();
			Debug(false);
			return stats;
		}


		public static FILETIME DateTimeToFiletime(System.DateTime time)
		{
			// ToFileTime gives 100-nanosecond ticks since 1601 UTC. For full = 0x01D0000012345678,
			// low is 0x12345678 and high is 0x01D00000.
			ulong full = (ulong)time.ToFileTime ();
			uint low = (uint) (full & 0xFFFFFFFF);
			uint high = (uint) (full >> 32);

			FILETIME myFileTime;
			myFileTime.dwLowDateTime = low; 
			myFileTime.dwHighDateTime = high;

			return myFileTime;
		}

		/// <summary>
		/// Native code calls this through the StdCall delegate. The file-name pointer is read as an
		/// ANSI string, and the event is raised with a null sender.
		/// </summary>
		private static int Pull_Callback(
			IntPtr transferringfilename,
			UInt32 transferredFileSize, 
			UInt32 transferredSizeInFile, 
			UInt32 totalTransferredSize, 
			UInt32 transferredSizeInTotal, 
			IntPtr applicationData)
		{
			string transferingFilename = Marshal.PtrToStringAnsi(transferringfilename);
			FilePulled(null, new FilePulledEventArgs(
				transferingFilename,
				transferredFileSize, 
				transferredSizeInFile, 
				totalTransferredSize, 
				transferredSizeInTotal));

			// Returns 0 on every call, whatever the handlers do.
			return 0;
		}

		/// <summary>
		/// Starts with an empty handler, so raising it with no subscribers does not throw a
		/// NullReferenceException. Being static, it reports transfers from every instance.
		/// </summary>
		public static event FilePulledEventHandler FilePulled = delegate {};
	}

	public delegate void FilePulledEventHandler(object o, FilePulledEventArgs e);

	/// <summary>
	/// Carries one progress report. The fields are readonly and are set only by the constructor.
	/// </summary>
	public class FilePulledEventArgs: EventArgs
	{
		public readonly string mFileName;
		public readonly UInt32 mTransferredFileSize;
		public readonly UInt32 mTransferredSizeInFile;
		public readonly UInt32 mTotalTransferredSize;
		public readonly UInt32 mTransferredSizeInTotal;

		public  FilePulledEventArgs(string filename,UInt32 
transferredFileSize, UInt32 transferredSizeInFile, UInt32 
totalTransferredSize, UInt32 transferredSizeInTotal)
		{
				mFileName = filename;
				mTransferredFileSize = transferredFileSize;
				mTransferredSizeInFile = transferredSizeInFile;
				mTotalTransferredSize = totalTransferredSize;
				mTransferredSizeInTotal = transferredSizeInTotal;
		}
	}

	/// <summary>
	/// Low half at offset 0 and high half at offset 4, giving the 8-byte Win32 FILETIME layout.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
		public struct FILETIME {
			[FieldOffset(0)]
			public uint dwLowDateTime;
			[FieldOffset(4)]
			public uint dwHighDateTime;
		}

	public enum CdrPullResult
	{
		CDRP_NO_ERROR						= 0,
		CDRP_NO_RESPONSE_FROM_FAR_END		= 1,
		CDRP_ACCESS_DENIED					= 2,
		CDRP_NOT_READY						= 3,
		CDRP_ERROR_IN_TRANSFER_FTP			= 4,
		CDRP_ERROR_LOGGING_RESULTS			= 5,
		CDRP_UNAUTHORIZED					= 6,
		CDRP_CLIP_FAILED					= 7,
		CDRP_COMMUNICATIONS_FAILED			= 8,
		CDRP_FAILED_TO_MARSHALL_FILES		= 9,
		CDRP_FAILED_TO_ZIP					= 10,
		CDRP_FTP_FOLDER_MISSING				= 11,
		CDRP_NO_IP_ADDRESS					= 12,
		CDRP_CANNOT_CREATE_SOCKET			= 13,
		CDRP_CONNECT_FAILED					= 14,
		CDRP_SOCKET_SEND_FAILED				= 15,
		CDRP_INTERNET_OPEN_FAILED			= 16,
		CDRP_INTERNET_CONNECT_FAILED		= 17,
		CDRP_FTP_CANNOT_CHDIR				= 18,
		CDRP_FTP_CANNOT_FIND_FILE			= 19,
		CDRP_FTP_LOST_FILES					= 20,
		CDRP_BAD_PARAMETER					= 21,
		/// <summary>
		/// Values 22 to 29 are not defined, so a native code in that range casts to an unnamed
		/// value.
		/// </summary>
		CDRP_HTTP_OPEN_REQUEST_FAILED		= 30,
		CDRP_HTTP_SEND_REQUEST_FAILED		= 31,
		CDRP_INTERNET_READ_FILE_FAILED		= 32,
		CDRP_DELETEFILE_FAILED				= 33,
		CDRP_SET_INTERNET_OPTION_FAILED	= 34
	}


	/// <summary>
	/// The callback uses StdCall, while the imported functions themselves are Cdecl.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate int CALLBACKFTPTRANSFER(
		IntPtr transferingFileName,
		UInt32 transferredFileSize, 
		UInt32 transferredSizeInFile, 
		UInt32 totalTransferredSize, 
		UInt32 transferredSizeInTotal, 
		IntPtr applicationData);

	/// <summary>
	/// The field order and sizes must match the native statistics block, because GetStatistics
	/// copies it byte for byte in both directions.
	/// </summary>
	public struct CDRPullStatistics {
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)] 
			public string mrSuccessTime;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)] 
			public string mrFailureTime;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)] 
			public string mrFailReason;
		public UInt32 numSuccesses;
		public UInt32 numFailures;
		public UInt32 largestFile;
		public UInt32 smallestFile;
		public UInt32 avgTransferSize;
		public UInt32 totalNumFilesTransferred;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=104)] 
			public string padding;
	}
}
