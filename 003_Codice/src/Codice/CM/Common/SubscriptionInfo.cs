/*
 * Records a user's subscription of a given type to one repository.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class SubscriptionInfo
	{
		public SEID User;
		public RepId RepId;
		public SubscriptionType SubscriptionType;
	}
}
