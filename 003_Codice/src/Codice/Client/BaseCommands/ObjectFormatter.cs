using System;
using System.Collections;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Formatter that grabs a list of CM Objects and resolves the values of the requested
    /// fields for each object.
    /// 
    /// Uses a field resolver delegate that will inspect a CM Object
    /// and will return a string with the required value using the CM specific object info.
    /// 
    /// The returned values are used to fill the formatted object. All of them are strings by now.
    /// </summary>
    public class ObjectFormatter
    {
        /// <summary>
        /// Copies the results into an array and prepares one row of empty cells per object and one
        /// cell per requested field. Unrequested fields stay null.
        /// </summary>
        public ObjectFormatter(IList result, string[] fields)
        {
            mFields = fields;
            mObjects = new object[result.Count];
            result.CopyTo(mObjects, 0);
            mSolvedFields = new string[result.Count][];
            for (int i = 0; i < mSolvedFields.Length; i++)
                mSolvedFields[i] = new string[mFields.Length];
        }

        /// <summary>
        /// Fills one column: it calls the resolver on every object and puts the answer in that
        /// field's cell.
        /// </summary>
        protected virtual void ResolveAllFieldInstances(
            int fieldIndex, FieldResolver resolver)
        {
            for (int i = 0; i < mObjects.Length; i++)
                mSolvedFields[i][fieldIndex] = resolver(mObjects[i]);
        }

        /// <summary>
        /// The base class resolves nothing; subclasses fill mSolvedFields and return it.
        /// </summary>
        public virtual string[][] Resolve()
        {
            return null;
        }
        
        protected string[] mFields;
        protected object[] mObjects;
        protected string[][] mSolvedFields;
    }
}
