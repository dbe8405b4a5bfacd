// STAND-IN: the trigger calls of the stand-in repository server (stubs/RepositoryServer) that
// cm trigger create/list/edit/delete make. Triggers of one type, event and repository type are
// numbered 1, 2, ... in their running order: a new one goes last unless it names its position,
// and the others move to make room or to close the gap.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class TriggerHandler
    {
        public TriggerInfo CreateTrigger(
            uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                long id = 0;
                foreach (TriggerInfo t in mStore.Triggers)
                    id = Math.Max(id, t.Id);
                trigger.Id = id + 1;
                trigger.Owner = new SEID(user.Data, false);
                Place(trigger);
                return trigger;
            }
        }

        public void DeleteTrigger(
            uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            // The client names the trigger by its kind and position.
            if (trigger.RepositoryType == RepositoryType.Unknown)
                trigger.RepositoryType = RepositoryType.VCS;
            TriggerInfo stored = GetTrigger(orgId, trigger.Type, trigger.EventType,
                trigger.Position, trigger.RepositoryType, trId, user, clientMachine);
            if (stored == null)
                throw new CmException("TRIGGER_NOT_EXISTS");

            lock (mStore)
                Remove(stored);
        }

        public void UpdateTrigger(
            uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                TriggerInfo stored = mStore.Triggers.Find(t => t.Id == trigger.Id);
                if (stored == null)
                    throw new CmException("TRIGGER_NOT_EXISTS");
                Remove(stored);
                trigger.Owner = stored.Owner;
                Place(trigger);
            }
        }

        public TriggerInfo GetTrigger(
            uint orgId, EnumTriggerType type, EnumTriggerEventType subtype, int position,
            RepositoryType repositoryType, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                return mStore.Triggers.Find(t => t.Type == type && t.EventType == subtype &&
                    t.Position == position && t.RepositoryType == repositoryType);
            }
        }

        public TriggerInfo[] GetFullTriggerList(
            uint orgId, RepositoryType repositoryType, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.Triggers.FindAll(t => t.RepositoryType == repositoryType).ToArray();
        }

        // By id: triggers (object infos) are equal to any other of the same owner.
        void Remove(TriggerInfo trigger)
        {
            mStore.Triggers.RemoveAll(t => t.Id == trigger.Id);
            Renumber(SameKind(trigger));
        }

        // Puts the trigger at its position (last if it has none or one past the end). A VCS
        // trigger comes without its repository type (the client sends the older message form).
        void Place(TriggerInfo trigger)
        {
            if (trigger.RepositoryType == RepositoryType.Unknown)
                trigger.RepositoryType = RepositoryType.VCS;
            List<TriggerInfo> same = SameKind(trigger);
            int index = trigger.Position < 1 || trigger.Position > same.Count ?
                same.Count : trigger.Position - 1;
            same.Insert(index, trigger);
            mStore.Triggers.Add(trigger);
            Renumber(same);
        }

        List<TriggerInfo> SameKind(TriggerInfo trigger)
        {
            List<TriggerInfo> result = mStore.Triggers.FindAll(t => t.Type == trigger.Type &&
                t.EventType == trigger.EventType && t.RepositoryType == trigger.RepositoryType);
            result.Sort((x, y) => x.Position.CompareTo(y.Position));
            return result;
        }

        // Numbers them 1, 2, ... and keeps the store in running order (GetTriggerList's).
        void Renumber(List<TriggerInfo> triggers)
        {
            for (int i = 0; i < triggers.Count; i++)
                triggers[i].Position = i + 1;
            mStore.Triggers.Sort((x, y) => x.Position.CompareTo(y.Position));
        }
    }
}
