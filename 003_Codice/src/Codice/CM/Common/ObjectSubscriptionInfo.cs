/*
 * Records a user's subscription to one object in a repository, with its reason.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class ObjectSubscriptionInfo
	{
		public SEID User;
		public RepId RepId;
		public ObjectType ObjectType;
		public long ObjectId;
		public ObjectSubscriptionReason Reason;
	}
}
