// Stand-in of the host framework (Cytera.Mesa.Context, Io and Util): only the members that the
// plug-in calls. See README.md.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cytera.Mesa.Context
{
	public class Context
	{
	}
}

namespace Cytera.Mesa.Io
{
	public interface IObjectStream
	{
	}
}

namespace Cytera.Mesa.Util
{
	public static class FileUtils
	{
		public static DirectoryInfo[] FindSubDirectoriesWithSuffix(DirectoryInfo directory, string suffix)
		{
			if (!directory.Exists)
				return new DirectoryInfo[0];

			return Array.FindAll(directory.GetDirectories(), subDirectory => subDirectory.Name.EndsWith(suffix));
		}

		public static string GetSHA1HashString(string filePath)
		{
			try
			{
				using (SHA1 sha1 = SHA1.Create())
				using (FileStream stream = File.OpenRead(filePath))
				{
					StringBuilder hashBuilder = new StringBuilder();
					foreach (byte b in sha1.ComputeHash(stream))
						hashBuilder.Append(b.ToString("x2"));

					return hashBuilder.ToString();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
