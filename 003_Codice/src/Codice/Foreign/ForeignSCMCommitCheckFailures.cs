/*
 * Collects the outcome of a commit check. Conflicts, policy failures and check-in notes accumulate
 * in lists that start empty, while the evaluation exception message is a single value that each
 * new set replaces.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class ForeignSCMCommitCheckFailures
    {
        public void AddConflict(string message)
        {
            conflicts.Add(message);
        }

        public void AddPolicyFailure(string message)
        {
            policyfailures.Add(message);
        }

        public void AddCheckinNote(string message)
        {
            checkin_notes.Add(message);
        }

        /// <summary>
        /// Overwrites any earlier message; the value stays null until this is called.
        /// </summary>
        public void SetEvaluationException(string message)
        {
            evaluation_exception = message;
        }

        /// <summary>
        /// Returns the live lists, so callers can also change them directly.
        /// </summary>
        public List<string> Conflicts { get { return conflicts; } }
        public List<string> PolicyFailures { get { return policyfailures; } }
        public List<string> CheckinNotes { get { return checkin_notes; } }
        public string EvaluationException { get{ return evaluation_exception; } }

        List<string> conflicts = new List<string>();
        List<string> policyfailures = new List<string>();
        List<string> checkin_notes = new List<string>();
        string evaluation_exception;
    }
}
