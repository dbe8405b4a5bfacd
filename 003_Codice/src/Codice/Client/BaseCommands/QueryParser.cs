using System;
using System.Collections.Generic;
using System.Diagnostics;

using Antlr.Runtime;



using Hashtable = System.Collections.Hashtable;
using ArrayList = System.Collections.ArrayList;


using Codice.CM.Common;

namespace  Codice.Client.BaseCommands 
{

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "3.5.1")]
[CLSCompliant(false)]
public class QueryParser : Parser
{
    public const int EOF=-1;
    public const int AND=4;
    public const int ASC=5;
    public const int BETWEEN=6;
    public const int BY=7;
    public const int COLON=8;
    public const int DESC=9;
    public const int DIGIT=10;
    public const int FIND=11;
    public const int ID=12;
    public const int LIKE=13;
    public const int LIMIT=14;
    public const int LONG=15;
    public const int LPAREN=16;
    public const int NL=17;
    public const int NOT=18;
    public const int OFFSET=19;
    public const int ON=20;
    public const int OPERATOR=21;
    public const int OR=22;
    public const int ORDER=23;
    public const int REPOSITORIES=24;
    public const int REPOSITORY=25;
    public const int RPAREN=26;
    public const int STRING=27;
    public const int WHERE=28;
    public const int WS=29;

    public QueryParser(ITokenStream input)
        : this(input, new RecognizerSharedState()) {
    }

    public string Errors = string.Empty;

    public QueryParser(ITokenStream input, RecognizerSharedState state)
        : base(input, state) {

    }


        
    public override string[] TokenNames {
    	get { return tokenNames; }
    }

    public override string GrammarFileName {
    	get { return @"..\..\..\..\01plastic\src\client\basecommands\find\queryparser\Query.g"; }
    }



    string RQ(string s){ return s.Replace("\"",string.Empty).Replace("'",string.Empty); }

    public GenericCondition Combine (GenericCondition oc, List<GenericCondition> conds, List<string> ops)
    {
        if (conds == null || conds.Count == 0)
            return oc;

        Condition cond = new Condition ();

        cond.Conditions.Add (oc);
        cond.Conditions.AddRange (conds);

        cond.Operators.AddRange (ops);
        return cond;
    }

    override public void EmitErrorMessage (string msg)
    {
        if (string.IsNullOrEmpty (msg))
            return;

        Errors = Errors + msg + System.Environment.NewLine;
    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void OnCreated() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule(string ruleName, int ruleIndex) {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule(string ruleName, int ruleIndex) {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_query() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_query() {}

    // $ANTLR start "query"
    [GrammarRule("query")]
    public Query query()
    {
    	EnterRule_query();
    	Query query = null;

    	OrderBy orderby777 = default(OrderBy);

    	uint limit778 = default(UInt32);

    	uint offset779 = default(UInt32);

    	ArrayList onreptosearch780 = default(ArrayList);

    	Query findquery776 = default(Query);

        try 
    	{
    		{
    		PushFollow(Follow._findquery_in_query65);
    		findquery776 = findquery();
    		PopFollow();

    		query = findquery776;
    		int alt13 = 2;
    		try 
    		{
    		    int LA13_0 = input.LA(1);

    		    if ( (LA13_0 == ORDER) )
    		    {
    		        alt13 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt13) 
    		{
    		    case 1 :
    		        {
    		        PushFollow(Follow._orderby_in_query77);
    		        orderby777 = orderby();
    		        PopFollow();


    		        }
    		        break;

    		}

    		query.OrderByFieldName = (orderby777 == null) ? string.Empty : orderby777.Field;
    		query.OrderByType = (orderby777 == null) ? OrderType.None : orderby777.Type;


    		int alt14 = 2;
    		try 
    		{
    		    int LA14_0 = input.LA(1);

    		    if ( (LA14_0 == LIMIT) )
    		    {
    		        alt14 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt14) 
    		{
    		    case 1 :
    		        {
    		        PushFollow(Follow._limit_in_query96);
    		        limit778 = limit();
    		        PopFollow();


    		        }
    		        break;

    		}

    		query.Limit = limit778;


    		int alt15 = 2;
    		try 
    		{
    		    int LA15_0 = input.LA(1);

    		    if ( (LA15_0 == OFFSET) )
    		    {
    		        alt15 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt15) 
    		{
    		    case 1 :
    		        {
    		        PushFollow(Follow._offset_in_query115);
    		        offset779 = offset();
    		        PopFollow();


    		        }
    		        break;

    		}

    		query.Offset = offset779;


    		int alt16 = 2;
    		try 
    		{
    		    int LA16_0 = input.LA(1);

    		    if ( (LA16_0 == ON) )
    		    {
    		        alt16 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt16) 
    		{
    		    case 1 :
    		        {
    		        PushFollow(Follow._onreptosearch_in_query134);
    		        onreptosearch780 = onreptosearch();
    		        PopFollow();


    		        }
    		        break;

    		}


    		Match(input,EOF,Follow._EOF_in_query138); 

    		query.Repositories = (onreptosearch780 == null) ? new ArrayList() : onreptosearch780;


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_query();
        }
        return query;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_onreptosearch() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_onreptosearch() {}

    // $ANTLR start "onreptosearch"
    [GrammarRule("onreptosearch")]
    private ArrayList onreptosearch()
    {
    	EnterRule_onreptosearch();
    	ArrayList rtos = null;

    	ArrayList r = default(ArrayList);

        try 
    	{
    		{
    		Match(input,ON,Follow._ON_in_onreptosearch168); 
    		PushFollow(Follow._reptosearch_in_onreptosearch172);
    		r = reptosearch();
    		PopFollow();

    		rtos = r;

    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_onreptosearch();
        }
        return rtos;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_reptosearch() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_reptosearch() {}

    // $ANTLR start "reptosearch"
    [GrammarRule("reptosearch")]
    private ArrayList reptosearch()
    {
    	EnterRule_reptosearch();
    	ArrayList rts = null;

    	IToken STRING781 = default(IToken);
    	IToken STRING782 = default(IToken);
    	IToken STRING783 = default(IToken);
    	 
    		 rts = new ArrayList(); List<string> r = new List<string>(); 
    	

        try 
    	{
    		int alt18 = 2;
    		try 
    		{
    		    int LA18_0 = input.LA(1);

    		    if ( (LA18_0 == REPOSITORY) )
    		    {
    		        alt18 = 1;
    		    }
    		    else if ( (LA18_0 == REPOSITORIES) )
    		    {
    		        alt18 = 2;
    		    }
    		    else
    		    {
    		        NoViableAltException nvae =
    		            new NoViableAltException("", 7, 0, input, 1);

    		        throw nvae;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt18) 
    		{
    		    case 1 :
    		        {
    		        Match(input,REPOSITORY,Follow._REPOSITORY_in_reptosearch205); 
    		        STRING781=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch209); 

    		        	rts.Add(RQ((STRING781!=null?STRING781.Text:null)));


    		        }
    		        break;
    		    case 2 :
    		        {
    		        Match(input,REPOSITORIES,Follow._REPOSITORIES_in_reptosearch227); 
    		        STRING782=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch231); 

    		        int alt17 = 2;
    		        try 
    		        {
    		            int LA17_0 = input.LA(1);

    		            if ( (LA17_0 == COLON) )
    		            {
    		                alt17 = 1;
    		            }
    		            else if ( (LA17_0 == EOF) )
    		            {
    		                alt17 = 2;
    		            }
    		            else
    		            {
    		                NoViableAltException nvae =
    		                    new NoViableAltException("", 6, 0, input, 1);

    		                throw nvae;
    		            }
    		        }
    		        finally 
    		        {
    		        }

    		        switch (alt17) 
    		        {
    		    	case 1 :
    		    	    {
    		    	    int cnt16 = 0;
    		    	    try 
    		    	    {
    		    	        while (true)
    		    	        {
    		    	            int alt16 = 2;
    		    	            try 
    		    	            {
    		    	                int LA16_0 = input.LA(1);

    		    	                if ( (LA16_0 == COLON) )
    		    	                {
    		    	                    alt16 = 1;
    		    	                }
    		    	            }
    		    	            finally 
    		    	            {
    		    	            }

    		    	            if ( alt16 != 1 )
    		    	            {
    		    	                if ( cnt16 >= 1 )
    		    	                    break;

    		    	                EarlyExitException eee = new EarlyExitException( 5, input );
    		    	                throw eee;
    		    	            }

    		    	            Match(input,COLON,Follow._COLON_in_reptosearch240); 
    		    	            STRING783=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch244); 

    		    	            	r.Add(RQ((STRING783!=null?STRING783.Text:null)));

    		    	            cnt16++;
    		    	        }
    		    	    }
    		    	    finally 
    		    	    {
    		    	    }

    		    	    }
    		    	    break;

    		        }


    		        	rts.Add(RQ((STRING782!=null?STRING782.Text:null)));
    		        	rts.AddRange(r);


    		        }
    		        break;

    		}
    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_reptosearch();
        }
        return rts;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_orderby() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_orderby() {}

    // $ANTLR start "orderby"
    [GrammarRule("orderby")]
    private OrderBy orderby()
    {
    	EnterRule_orderby();
    	OrderBy order = null;

    	string of = default(String);

    	OrderType ot = default(Codice.CM.Common.OrderType);

    	 
    		 order = new OrderBy();
    	

        try 
    	{
    		{
    		Match(input,ORDER,Follow._ORDER_in_orderby292); 
    		Match(input,BY,Follow._BY_in_orderby294); 
    		PushFollow(Follow._orderbyfield_in_orderby298);
    		of = orderbyfield();
    		PopFollow();

    		PushFollow(Follow._orderbytype_in_orderby302);
    		ot = orderbytype();
    		PopFollow();


    		    order.Field = of;
    		    order.Type = ot;


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_orderby();
        }
        return order;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_orderbytype() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_orderbytype() {}

    // $ANTLR start "orderbytype"
    [GrammarRule("orderbytype")]
    private Codice.CM.Common.OrderType orderbytype()
    {
    	EnterRule_orderbytype();
    	Codice.CM.Common.OrderType type;
           
    		 type = OrderType.None; 
    	

        try 
    	{
    		int alt19 = 2;
    		try 
    		{
    		    int LA19_0 = input.LA(1);

    		    if ( (LA19_0 == ASC) )
    		    {
    		        alt19 = 1;
    		    }
    		    else if ( (LA19_0 == DESC) )
    		    {
    		        alt19 = 2;
    		    }
    		    else
    		    {
    		        NoViableAltException nvae =
    		            new NoViableAltException("", 8, 0, input, 1);

    		        throw nvae;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt19) 
    		{
    		    case 1 :
    		        {
    		        Match(input,ASC,Follow._ASC_in_orderbytype329); 
    		        type = OrderType.Asc;

    		        }
    		        break;
    		    case 2 :
    		        {
    		        Match(input,DESC,Follow._DESC_in_orderbytype339); 
    		        type = OrderType.Desc;

    		        }
    		        break;

    		}
    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_orderbytype();
        }
        return type;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_orderbyfield() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_orderbyfield() {}

    // $ANTLR start "orderbyfield"
    [GrammarRule("orderbyfield")]
    private string orderbyfield()
    {
    	EnterRule_orderbyfield();
    	string name;

    	IToken ID784 = default(IToken);
    	 
    		 name = null;
    	

        try 
    	{
    		{
    		ID784=(IToken)Match(input,ID,Follow._ID_in_orderbyfield364); 
    		name = (ID784!=null?ID784.Text:null);

    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_orderbyfield();
        }
        return name;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_limit() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_limit() {}

    // $ANTLR start "limit"
    [GrammarRule("limit")]
    private uint limit()
    {
    	EnterRule_limit();
    	uint value = default(uint);

    	IToken LONG785 = default(IToken);

        try 
    	{
    		{
    		Match(input,LIMIT,Follow._LIMIT_in_limit387); 
    		LONG785=(IToken)Match(input,LONG,Follow._LONG_in_limit391); 

    		        value = uint.Parse((LONG785!=null?LONG785.Text:null));


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_limit();
        }
        return value;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_offset() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_offset() {}

    // $ANTLR start "offset"
    [GrammarRule("offset")]
    private uint offset()
    {
    	EnterRule_offset();
    	uint value = default(uint);

    	IToken LONG786 = default(IToken);

        try 
    	{
    		{
    		Match(input,OFFSET,Follow._OFFSET_in_offset414); 
    		LONG786=(IToken)Match(input,LONG,Follow._LONG_in_offset418); 

    		        value = uint.Parse((LONG786!=null?LONG786.Text:null));


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_offset();
        }
        return value;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_findquery() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_findquery() {}

    // $ANTLR start "findquery"
    [GrammarRule("findquery")]
    private Query findquery()
    {
    	EnterRule_findquery();
    	Query query;

    	IToken ID787 = default(IToken);

    	GenericCondition conditions788 = default(GenericCondition);

    	 query = new Query();
    	

        try 
    	{
    		{
    		Match(input,FIND,Follow._FIND_in_findquery442); 
    		ID787=(IToken)Match(input,ID,Follow._ID_in_findquery446); 
    		query.ObjectName = (ID787!=null?ID787.Text:null);
    		int alt20 = 2;
    		try 
    		{
    		    int LA20_0 = input.LA(1);

    		    if ( (LA20_0 == WHERE) )
    		    {
    		        alt20 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt20) 
    		{
    		    case 1 :
    		        {
    		        Match(input,WHERE,Follow._WHERE_in_findquery451); 
    		        PushFollow(Follow._conditions_in_findquery455);
    		        conditions788 = conditions();
    		        PopFollow();

    		        query.Conditions = conditions788;
    		        	

    		        }
    		        break;

    		}


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_findquery();
        }
        return query;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_conditions() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_conditions() {}

    // $ANTLR start "conditions"
    [GrammarRule("conditions")]
    private GenericCondition conditions()
    {
    	EnterRule_conditions();
    	GenericCondition result = null;

    	IToken AND789 = default(IToken);
    	IToken OR790 = default(IToken);
    	GenericCondition c1 = default(GenericCondition);

    	GenericCondition c2 = default(GenericCondition);

    	 
    		 GenericCondition firstCondition = null;
    		 List<GenericCondition> conds = new List<GenericCondition>();
    		 List<string> ops = new System.Collections.Generic.List<string>(); 
    	

        try 
    	{
    		{
    		PushFollow(Follow._condition_in_conditions491);
    		c1 = condition();
    		PopFollow();

    		firstCondition = c1;
    		try 
    		{
    		    bool more22 = true;
    		    while (more22)
    		    {
    		        int alt22 = 2;
    		        try 
    		        {
    		            int LA22_0 = input.LA(1);

    		            if ( (LA22_0 == AND || LA22_0 == OR) )
    		            {
    		                alt22 = 1;
    		            }


    		        }
    		        finally 
    		        {
    		        }

    		        switch (alt22) 
    			    {
    				case 1 :
    				    {
    				    int alt21 = 2;
    				    try 
    				    {
    				        int LA21_0 = input.LA(1);

    				        if ( (LA21_0 == AND) )
    				        {
    				            alt21 = 1;
    				        }
    				        else if ( (LA21_0 == OR) )
    				        {
    				            alt21 = 2;
    				        }
    				        else
    				        {
    				            NoViableAltException nvae =
    				                new NoViableAltException("", 10, 0, input, 1);

    				            throw nvae;
    				        }
    				    }
    				    finally 
    				    {
    				    }

    				    switch (alt21) 
    				    {
    				        case 1 :
    				            {
    				            AND789=(IToken)Match(input,AND,Follow._AND_in_conditions503); 
    				            ops.Add("AND");

    				            }
    				            break;
    				        case 2 :
    				            {
    				            OR790=(IToken)Match(input,OR,Follow._OR_in_conditions509); 
    				            ops.Add("OR");

    				            }
    				            break;

    				    }

    				    PushFollow(Follow._condition_in_conditions516);
    				    c2 = condition();
    				    PopFollow();

    				    conds.Add(c2);


    				    }
    				    break;

    				default:
    				    more22 = false;
    				    break;
    		        }
    		    }


    		}
    		finally 
    		{
    		}


    		    result = Combine(firstCondition, conds, ops);


    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_conditions();
        }
        return result;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_condition() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_condition() {}

    // $ANTLR start "condition"
    [GrammarRule("condition")]
    private GenericCondition condition()
    {
    	EnterRule_condition();

    	IToken NOT791 = default(IToken);
    	GenericCondition c = default(GenericCondition);

    	 
    		 GenericCondition cond = null;
    	

        try 
    	{
    		{
    		int alt23 = 2;
    		try 
    		{
    		    int LA23_0 = input.LA(1);

    		    if ( (LA23_0 == NOT) )
    		    {
    		        alt23 = 1;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt23) 
    		{
    		    case 1 :
    		        {
    		        NOT791=(IToken)Match(input,NOT,Follow._NOT_in_condition551); 

    		        }
    		        break;

    		}

    		PushFollow(Follow._condition_pos_in_condition557);
    		c = condition_pos();
    		PopFollow();

    		cond = c; if (NOT791 != null && cond != null) cond.IsNegated = true;

    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_condition();
        }
        return cond;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_condition_pos() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_condition_pos() {}

    // $ANTLR start "condition_pos"
    [GrammarRule("condition_pos")]
    private GenericCondition condition_pos()
    {
    	EnterRule_condition_pos();
    	GenericCondition cond;

    	GenericCondition conditions792 = default(GenericCondition);

    	Predicate pred = default(Predicate);

    	 
    		 cond = null;
    	

        try 
    	{
    		int alt24 = 2;
    		try 
    		{
    		    int LA24_0 = input.LA(1);

    		    if ( (LA24_0 == LPAREN) )
    		    {
    		        alt24 = 1;
    		    }
    		    else if ( (LA24_0 == ID) )
    		    {
    		        alt24 = 2;
    		    }
    		    else
    		    {
    		        NoViableAltException nvae =
    		            new NoViableAltException("", 13, 0, input, 1);

    		        throw nvae;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt24) 
    		{
    		    case 1 :
    		        {
    		        Match(input,LPAREN,Follow._LPAREN_in_condition_pos586); 
    		        PushFollow(Follow._conditions_in_condition_pos590);
    		        conditions792 = conditions();
    		        PopFollow();

    		        Match(input,RPAREN,Follow._RPAREN_in_condition_pos592); 
    		        cond = conditions792; if (cond != null) cond.IsParented = true;

    		        }
    		        break;
    		    case 2 :
    		        {
    		        PushFollow(Follow._predicate_in_condition_pos608);
    		        pred = predicate();
    		        PopFollow();

    		        cond = pred;

    		        }
    		        break;

    		}
    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_condition_pos();
        }
        return cond;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_predicate() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_predicate() {}

    // $ANTLR start "predicate"
    [GrammarRule("predicate")]
    private Predicate predicate()
    {
    	EnterRule_predicate();
    	Predicate pred;

    	IToken ID793 = default(IToken);
    	Predicate predicate_exp794 = default(Predicate);

    	 
    		 pred = null;
    	

        try 
    	{
    		{
    		ID793=(IToken)Match(input,ID,Follow._ID_in_predicate633); 
    		PushFollow(Follow._predicate_exp_in_predicate637);
    		predicate_exp794 = predicate_exp();
    		PopFollow();

    		pred = predicate_exp794; if (pred != null) pred.FieldName = (ID793!=null?ID793.Text:null);

    		}


    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_predicate();
        }
        return pred;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_predicate_exp() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_predicate_exp() {}

    // $ANTLR start "predicate_exp"
    [GrammarRule("predicate_exp")]
    private Predicate predicate_exp()
    {
    	EnterRule_predicate_exp();
    	Predicate pred;

    	IToken OPERATOR795 = default(IToken);

    	object value796 = default(object);

    	object value797 = default(object);

    	 
    		 object firstValue, secondValue;
    		 pred = null;
    	

        try 
    	{
    		int alt25 = 3;
    		try 
    		{
    		    switch (input.LA(1)) 
    		    {
    		    case OPERATOR:
    		    	{
    		        alt25 = 1;
    		        }
    		        break;
    		    case LIKE:
    		    	{
    		        alt25 = 2;
    		        }
    		        break;
    		    case BETWEEN:
    		    	{
    		        alt25 = 3;
    		        }
    		        break;
    		    	default:
    		    	    NoViableAltException nvae =
    		    	        new NoViableAltException("", 14, 0, input, 1);

    		    	    throw nvae;
    		    }

    		}
    		finally 
    		{
    		}

    		switch (alt25) 
    		{
    		    case 1 :
    		        {
    		        OPERATOR795=(IToken)Match(input,OPERATOR,Follow._OPERATOR_in_predicate_exp668); 
    		        PushFollow(Follow._value_in_predicate_exp672);
    		        value796 = value();
    		        PopFollow();

    		        pred = new Predicate((OPERATOR795!=null?OPERATOR795.Text:null), value796);

    		        }
    		        break;
    		    case 2 :
    		        {
    		        Match(input,LIKE,Follow._LIKE_in_predicate_exp682); 
    		        PushFollow(Follow._value_in_predicate_exp686);
    		        value797 = value();
    		        PopFollow();

    		        pred = new Predicate("like", value797);

    		        }
    		        break;
    		    case 3 :
    		        {
    		        Match(input,BETWEEN,Follow._BETWEEN_in_predicate_exp696); 
    		        PushFollow(Follow._value_in_predicate_exp700);
    		        firstValue = value();
    		        PopFollow();

    		        Match(input,AND,Follow._AND_in_predicate_exp702); 
    		        PushFollow(Follow._value_in_predicate_exp706);
    		        secondValue = value();
    		        PopFollow();

    		        pred = new Predicate(string.Empty, firstValue, secondValue);

    		        }
    		        break;

    		}
    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_predicate_exp();
        }
        return pred;

    }

    [Conditional("ANTLR_TRACE")]
    protected virtual void EnterRule_value() {}
    [Conditional("ANTLR_TRACE")]
    protected virtual void LeaveRule_value() {}

    // $ANTLR start "value"
    [GrammarRule("value")]
    private object value()
    {
    	EnterRule_value();
    	object value = null;

    	IToken STRING799 = default(IToken);
    	IToken LONG800 = default(IToken);

        try 
    	{
    		int alt26 = 2;
    		try 
    		{
    		    int LA26_0 = input.LA(1);

    		    if ( (LA26_0 == STRING) )
    		    {
    		        alt26 = 1;
    		    }
    		    else if ( (LA26_0 == LONG) )
    		    {
    		        alt26 = 2;
    		    }
    		    else
    		    {
    		        NoViableAltException nvae =
    		            new NoViableAltException("", 15, 0, input, 1);

    		        throw nvae;
    		    }
    		}
    		finally 
    		{
    		}

    		switch (alt26) 
    		{
    		    case 1 :
    		        {
    		        STRING799=(IToken)Match(input,STRING,Follow._STRING_in_value733); 
    		        value = RQ((STRING799!=null?STRING799.Text:null));

    		        }
    		        break;
    		    case 2 :
    		        {
    		        LONG800=(IToken)Match(input,LONG,Follow._LONG_in_value745); 
    		        value = long.Parse((LONG800!=null?LONG800.Text:null));

    		        }
    		        break;

    		}
    	}
        catch (RecognitionException re) 
    	{
    		ReportError(re);
    		Recover(input,re);
    	}
        finally 
    	{
        	LeaveRule_value();
        }
        return value;

    }


    #region Synpreds

    #endregion

    #region DFA

    #endregion 

    #region Initialization
    // statics
	internal static readonly string[] tokenNames = new string[] {
		"<invalid>", "<EOR>", "<DOWN>", "<UP>", "AND", "ASC", "BETWEEN", "BY", 
		"COLON", "DESC", "DIGIT", "FIND", "ID", "LIKE", "LIMIT", "LONG", "LPAREN", 
		"NL", "NOT", "OFFSET", "ON", "OPERATOR", "OR", "ORDER", "REPOSITORIES", 
		"REPOSITORY", "RPAREN", "STRING", "WHERE", "WS"
    };
    
    	    
    
    private static readonly bool[] decisionCanBacktrack = new bool[]
        {

		};
		
		#region DFA
		
		
	
	#endregion

	#endregion
    
    #region Follow sets
    private static class Follow {
    	public static readonly BitSet _findquery_in_query65 = new BitSet(new ulong[]{0x0UL});
    	public static readonly BitSet _orderby_in_query77 = new BitSet(new ulong[]{0x0UL});
    	public static readonly BitSet _limit_in_query96 = new BitSet(new ulong[]{0x0UL});
    	public static readonly BitSet _offset_in_query115 = new BitSet(new ulong[]{0x0UL});
    	public static readonly BitSet _onreptosearch_in_query134 = new BitSet(new ulong[]{0x0UL});
    	public static readonly BitSet _EOF_in_query138 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _ON_in_onreptosearch168 = new BitSet(new ulong[]{0x3000000UL});
    	public static readonly BitSet _reptosearch_in_onreptosearch172 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _REPOSITORY_in_reptosearch205 = new BitSet(new ulong[]{0x8000000UL});
    	public static readonly BitSet _STRING_in_reptosearch209 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _REPOSITORIES_in_reptosearch227 = new BitSet(new ulong[]{0x8000000UL});
    	public static readonly BitSet _STRING_in_reptosearch231 = new BitSet(new ulong[]{0x102UL});
    	public static readonly BitSet _COLON_in_reptosearch240 = new BitSet(new ulong[]{0x8000000UL});
    	public static readonly BitSet _STRING_in_reptosearch244 = new BitSet(new ulong[]{0x102UL});
    	public static readonly BitSet _ORDER_in_orderby292 = new BitSet(new ulong[]{0x80UL});
    	public static readonly BitSet _BY_in_orderby294 = new BitSet(new ulong[]{0x1000UL});
    	public static readonly BitSet _orderbyfield_in_orderby298 = new BitSet(new ulong[]{0x220UL});
    	public static readonly BitSet _orderbytype_in_orderby302 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _ASC_in_orderbytype329 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _DESC_in_orderbytype339 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _ID_in_orderbyfield364 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _LIMIT_in_limit387 = new BitSet(new ulong[]{0x8000UL});
    	public static readonly BitSet _LONG_in_limit391 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _OFFSET_in_offset414 = new BitSet(new ulong[]{0x8000UL});
    	public static readonly BitSet _LONG_in_offset418 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _FIND_in_findquery442 = new BitSet(new ulong[]{0x1000UL});
    	public static readonly BitSet _ID_in_findquery446 = new BitSet(new ulong[]{0x10000002UL});
    	public static readonly BitSet _WHERE_in_findquery451 = new BitSet(new ulong[]{0x51000UL});
    	public static readonly BitSet _conditions_in_findquery455 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _condition_in_conditions491 = new BitSet(new ulong[]{0x400012UL});
    	public static readonly BitSet _AND_in_conditions503 = new BitSet(new ulong[]{0x51000UL});
    	public static readonly BitSet _OR_in_conditions509 = new BitSet(new ulong[]{0x51000UL});
    	public static readonly BitSet _condition_in_conditions516 = new BitSet(new ulong[]{0x400012UL});
    	public static readonly BitSet _NOT_in_condition551 = new BitSet(new ulong[]{0x11000UL});
    	public static readonly BitSet _condition_pos_in_condition557 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _LPAREN_in_condition_pos586 = new BitSet(new ulong[]{0x51000UL});
    	public static readonly BitSet _conditions_in_condition_pos590 = new BitSet(new ulong[]{0x4000000UL});
    	public static readonly BitSet _RPAREN_in_condition_pos592 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _predicate_in_condition_pos608 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _ID_in_predicate633 = new BitSet(new ulong[]{0x202040UL});
    	public static readonly BitSet _predicate_exp_in_predicate637 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _OPERATOR_in_predicate_exp668 = new BitSet(new ulong[]{0x8008000UL});
    	public static readonly BitSet _value_in_predicate_exp672 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _LIKE_in_predicate_exp682 = new BitSet(new ulong[]{0x8008000UL});
    	public static readonly BitSet _value_in_predicate_exp686 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _BETWEEN_in_predicate_exp696 = new BitSet(new ulong[]{0x8008000UL});
    	public static readonly BitSet _value_in_predicate_exp700 = new BitSet(new ulong[]{0x10UL});
    	public static readonly BitSet _AND_in_predicate_exp702 = new BitSet(new ulong[]{0x8008000UL});
    	public static readonly BitSet _value_in_predicate_exp706 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _STRING_in_value733 = new BitSet(new ulong[]{0x2UL});
    	public static readonly BitSet _LONG_in_value745 = new BitSet(new ulong[]{0x2UL});
    }
    #endregion
    
    public class OrderBy
    {
    	public string Field;
    	public OrderType Type;
    }
}
}
