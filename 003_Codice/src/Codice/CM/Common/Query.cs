/*
 * Serializable query model. A Query names the repositories, the object type, a condition tree,
 * paging and ordering. Conditions form a composite: Condition holds child conditions joined by
 * operator strings, and Predicate is a leaf whose SQL comes from the given IQueryProvider. Both
 * wrap their text through GetCompleteForm for parentheses and negation. PredicateValue keeps the
 * value as written and an optional solved value.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Common
{
    [Serializable]
    public class Query
    {
        public ArrayList Repositories; // RepositoryInfo[]

        public EnumQueryObjectType ObjectType;
        public string ObjectName = null;

        public GenericCondition Conditions = null;

        public uint Offset = 0;
        public uint Limit = 0;

        public EnumQueryAttributeType OrderByFieldType;
        public string OrderByFieldName = null;
        public OrderType OrderByType;
    }

    public class QueryResultWithOffset
    {
        /// <summary>
        /// Nullable, so a missing next offset can be told apart from 0.
        /// </summary>
        public uint? NextOffset;
        public object Result;
        public EnumQueryDirection EnumQueryDirection;
    }

    #region GenericCondition

    [Serializable]
    public abstract class GenericCondition
    {
        public bool IsParented = false;
        public bool IsNegated = false;

        /// <summary>
        /// Makes the predicates into a list
        /// </summary>
        /// <returns></returns>
        public abstract Predicate[] GetPredicates();

        /// <summary>
        /// Forms the sql.
        /// </summary>
        /// <value>IQueryProvider.</value>
        /// <returns></returns>
        public abstract string ToSqlString(IQueryProvider provider);

        /// <summary>
        /// A null or empty condition becomes the always-true 1=1. Parentheses are added before NOT,
        /// so a=1 with both flags set gives NOT (a=1).
        /// </summary>
        public string GetCompleteForm(string cond)
        {
            string res = cond;

            if (res == null || res == string.Empty)
            {
                res = " 1=1 ";
            }

            if (IsParented)
                res = string.Format("({0})", res);

            if (IsNegated)
                res = string.Format("NOT {0}", res);

            return res;
        }
    }

    [Serializable]
    public class Condition : GenericCondition
    {
        public List<GenericCondition> Conditions = new List<GenericCondition>();
        public List<string> Operators = new List<string>();

        /// <summary>
        /// Flattens the whole tree into its leaf predicates, depth first, in child order.
        /// </summary>
        public override Predicate[] GetPredicates()
        {
            List<Predicate> res = new List<Predicate>();
            foreach (GenericCondition cond in Conditions)
                res.AddRange(cond.GetPredicates());

            return res.ToArray();
        }

        public override string ToSqlString(IQueryProvider provider)
        {
            string sqlcond = string.Empty;

            // Operators[i - 1] joins child i to the child before it, so there must be one operator
            // fewer than children. Children A, B and C with AND and OR give A AND B OR C. No
            // children give 1=1.
            for (int i = 0; i < Conditions.Count; i++)
            {
                if (i > 0)
                {
                    sqlcond += string.Format(" {0} ", Operators[i - 1]);
                }
                sqlcond += Conditions[i].ToSqlString(provider);
            }

            sqlcond = GetCompleteForm(sqlcond);

            return sqlcond;
        }
    }

    [Serializable]
    public class Predicate : GenericCondition
    {
        public string FieldName;
        public EnumQueryAttributeType FieldType;
        public string Operator;
        // In a SQL BETWEEN, first value
        public PredicateValue Object1;

        // In a SQL BETWEEN, second value 
        public PredicateValue Object2;

        public Predicate(string op, object value1)
            : this(op, value1, null)
        {
        }

        public Predicate(string op, object value1, object value2)
        {
            Operator = op;
            Object1 = new PredicateValue(value1);
            // A null second value leaves Object2 null, which makes isBetween false.
            if (value2 != null)
                Object2 = new PredicateValue(value2);

        }

        /// <summary>
        /// Only this constructor sets FieldName.
        /// </summary>
        public Predicate(string field, string op, object value1, object value2)
            : this(op, value1, value2)
        {
            FieldName = field;
        }

        public bool isBetween()
        {
            return (Object2 != null);
        }

        public override Predicate[] GetPredicates()
        {
            Predicate[] preds = new Predicate[] { this };
            return preds;
        }

        /// <summary>
        /// The provider turns field, operator and values into SQL; this method only adds
        /// parentheses and NOT.
        /// </summary>
        public override string ToSqlString(IQueryProvider provider)
        {
            return GetCompleteForm(provider.ResolvePredicateToSqlForm(this));
        }
    }

    [Serializable]
    public class PredicateValue
    {
        private object mValue;
        private object mSolved;
        /// <summary>
        /// Set when the solved value is a DateTime, which is then kept as unsigned ticks.
        /// </summary>
        private bool bIsDateTime = false;

        public PredicateValue(object val)
        {
            mValue = val;
        }

        public object QueryValue
        {
            get { return mValue; }
        }

        public object SolvedValue
        {
            get
            {
                // Rebuilds the DateTime from ticks, so its Kind comes back Unspecified whatever it
                // was when set.
                if (bIsDateTime)
                {
                    var ticks = (ulong)mSolved;

                    return new DateTime((long)ticks);
                }

                // Until a non-null solved value is set, the original query value is returned.
                if (mSolved == null)
                    return mValue;
                return mSolved;
            }
            set
            {
                if (value is DateTime)
                {
                    mSolved = (ulong)((DateTime)value).Ticks;
                    bIsDateTime = true;
                }
                else
                {
                    mSolved = value;
                    bIsDateTime = false;
                }
            }
        }
    }
    #endregion

    public class QueryResult
    {
        public IList[] Result;
        public RepositoryInfo[] RepInfos;
        public EnumQueryObjectType ObjectType;
    }

    public class QueryLinkResult : QueryResult
    {
        public IList[] Linked;
    }
}
