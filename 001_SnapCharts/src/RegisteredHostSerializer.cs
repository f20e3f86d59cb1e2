/*
 * Passes RegisteredHost writing and reading to NetBuffer methods for that type. GetSize returns
 * one byte for a null host; otherwise it adds fixed byte counts to the hostName and version string
 * sizes.
 */
using Copper;
using Lidgren.Network;
using Allera;

	public class RegisteredHostSerializer : ICopperSerializer<RegisteredHost>
	{
		

		public RegisteredHostSerializer(){
		}

		


		public void Write( NetBuffer buf, ref RegisteredHost rh )
		{
			buf.Write( rh );
		}

		public void Read( NetBuffer buf, out RegisteredHost rh )
		{
			rh = buf.ReadRegisteredHost();
		}

		public int GetSize( ref RegisteredHost rh )
		{
			if( rh == null )
			{
				return 1; // null marker
			}

			return 25
								+ rh.hostName.GetCopperSerializedSize()
								+ rh.version.GetCopperSerializedSize()
								+ 1
								+ 1
								+ 21;
		}
	}
