/*
 * Plain record of one access token: its id, owner, description and three UTC timestamps.
 */
using System;

namespace Codice.CM.Common
{
	public class AccessTokenInfo
	{
		public Guid Id;
		public SEID Owner;
		public string Description;
		public DateTime UtcTimeStamp;
		public DateTime ExpirationUtcTimeStamp;
		public DateTime LastUseUtcTimeStamp;
    }
}
