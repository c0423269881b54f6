/*
 * Copies an embedded resource of the running assembly to a disk file, unless that file already
 * exists.
 */
using System.IO;
using System.Reflection;

namespace Sytavia.Misc
{
	static class ResourceExtractor
	{
		public static void ExtractResourceToFile( string resourceName, string filename )
		{
			if ( !File.Exists( filename ) )
			{
				using ( Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream( resourceName ) )
				{
					using ( FileStream fs = new FileStream( filename, FileMode.Create ) )
					{
						// The buffer is sized from the resource stream's full length.
						byte[] buffer = new byte[ s.Length ];
						s.Read( buffer, 0, buffer.Length );
						fs.Write( buffer, 0, buffer.Length );
					}
				}
			}
		}
	}
}
