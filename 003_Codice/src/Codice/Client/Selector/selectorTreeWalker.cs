using System;
using Antlr.Runtime;
using Hashtable = System.Collections.Hashtable;
using ArrayList = System.Collections.ArrayList;
using Antlr.Runtime.Tree;

namespace Codice.Client.Selector {

[System.CodeDom.Compiler.GeneratedCodeAttribute("ANTLR", "3.5.1")]
[System.CLSCompliantAttribute(false)]
public class SelectorTreeWalker : Antlr.Runtime.Tree.TreeParser {
	public const int EOF=-1;
	public const int BASELINE=4;
	public const int BR=5;
	public const int BRANCH=6;
	public const int BRANCHPERTASK=7;
	public const int CHANGESET=8;
	public const int CHECKOUT=9;
	public const int CO=10;
	public const int COMMENT=11;
	public const int CUTINHERITANCE=12;
	public const int DIGIT=13;
	public const int ID=14;
	public const int INT=15;
	public const int LABEL=16;
	public const int LB=17;
	public const int MOUNT=18;
	public const int NAME=19;
	public const int NL=20;
	public const int NORECURSIVE=21;
	public const int PATH=22;
	public const int REP=23;
	public const int REPOSITORY=24;
	public const int REVNO=25;
	public const int ROOT=26;
	public const int SH=27;
	public const int SHELVE=28;
	public const int SMARTBRANCH=29;
	public const int WS=30;

    private TokenStreamWithHiddenTokens mFilter;

    public SelectorTreeWalker(Antlr.Runtime.Tree.ITreeNodeStream input)
        : this(input, new Antlr.Runtime.RecognizerSharedState()) {

    }

    private System.Text.StringBuilder mBuilder = new System.Text.StringBuilder();
    private bool mbReplacingRepository = false;
    private bool mbReplacingBody = false;
    private Hashtable mReplacements = null;

    private string mCurrentRepository = null;

    public SelectorTreeWalker(Antlr.Runtime.Tree.ITreeNodeStream input, RecognizerSharedState state)
        : base(input, state) {
    }

    public override string[] TokenNames { get {
        return SelectorTreeWalker.tokenNames; } }
    public override string GrammarFileName { get { return "SelectorTreeWalker.g3"; } }


    public string GetText() {
        return mBuilder.ToString();
    }

    public void SetFilter(TokenStreamWithHiddenTokens filter) {
        mFilter = filter;
    }

    public void SetReplacements(Hashtable replacements) {
        mReplacements = replacements;
    }

    private bool HasReplacement(string repository) {
        return mReplacements[repository] != null;
    }

    private string GetReplacement(string repository) {
        return mReplacements[repository] as string;
    }

    private void AppendHiddenTokensAfter(IToken token) {
        foreach (IToken hiddenToken in mFilter.GetHiddenTokensAfter(token))
            mBuilder.Append(hiddenToken.Text);
    }

    private void PrintSymbol(CommonTree p) {
        if (p == null) return;
        if (!mbReplacingBody)
            mBuilder.Append(p.Text);
        AppendHiddenTokensAfter(p.Token);
    }

    private string RQ(string s) {
        return s.Replace("\"", string.Empty).Replace("'", string.Empty);
    }


    // $ANTLR start "selector"
    // SelectorTreeWalker.g3:79:1: selector : ( repositoryrule )+ EOF ;
    [GrammarRule("selector")]
    public void selector()
    {

    		AppendHiddenTokensAfter(null);

        try
    	{
            // SelectorTreeWalker.g3:83:4: ( ( repositoryrule )+ EOF )
            // SelectorTreeWalker.g3:84:4: ( repositoryrule )+ EOF
            {
            	// SelectorTreeWalker.g3:84:4: ( repositoryrule )+
            	int cnt1 = 0;
            	do 
            	{
            	    int alt1 = 2;
            	    int LA1_0 = input.LA(1);
            	    if ( ((LA1_0 >= REP && LA1_0 <= REPOSITORY)) )
            	    {
            	        alt1 = 1;
            	    }


            	    switch (alt1) 
            		{
            			case 1 :
            			    // SelectorTreeWalker.g3:84:4: repositoryrule
            			    {
            			    	PushFollow(Follow._repositoryrule_in_selector87);
            			    	repositoryrule();
            			    	PopFollow();


            			    }
            			    break;

            			default:
            			    if (cnt1 >= 1) goto loop1;
            		            EarlyExitException eee = new EarlyExitException(1, input);
            		            throw eee;
            	    }
            	    cnt1++;
            	} while (true);

            	loop1:
            		;	// Stops C# compiler whining that label 'loop1' has no statements

            	Match(input,EOF,Follow._EOF_in_selector90); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "selector"


    // $ANTLR start "repositoryrule"
    // SelectorTreeWalker.g3:91:1: repositoryrule : repositoryhead ( repositorymountrule )? ( repositoryrootrule )? repositorybody ;
    [GrammarRule("repositoryrule")]
    private void repositoryrule()
    {

        try
    	{
            // SelectorTreeWalker.g3:95:4: ( repositoryhead ( repositorymountrule )? ( repositoryrootrule )? repositorybody )
            // SelectorTreeWalker.g3:96:4: repositoryhead ( repositorymountrule )? ( repositoryrootrule )? repositorybody
            {
            	PushFollow(Follow._repositoryhead_in_repositoryrule109);
            	repositoryhead();
            	PopFollow();

            	// SelectorTreeWalker.g3:97:4: ( repositorymountrule )?
            	int alt2 = 2;
            	int LA2_0 = input.LA(1);

            	if ( (LA2_0 == MOUNT) )
            	{
            	    alt2 = 1;
            	}
            	switch (alt2) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:97:6: repositorymountrule
            	        {
            	        	PushFollow(Follow._repositorymountrule_in_repositoryrule111);
            	        	repositorymountrule();
            	        	PopFollow();


            	        }
            	        break;

            	}

            	// SelectorTreeWalker.g3:98:4: ( repositoryrootrule )?
            	int alt3 = 2;
            	int LA3_0 = input.LA(1);

            	if ( (LA3_0 == ROOT) )
            	{
            	    alt3 = 1;
            	}
            	switch (alt3) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:98:6: repositoryrootrule
            	        {
            	        	PushFollow(Follow._repositoryrootrule_in_repositoryrule114);
            	        	repositoryrootrule();
            	        	PopFollow();


            	        }
            	        break;

            	}

            	PushFollow(Follow._repositorybody_in_repositoryrule117);
            	repositorybody();
            	PopFollow();

            	mbReplacingBody = false;
                    mbReplacingRepository = false; 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "repositoryrule"


    // $ANTLR start "repositoryhead"
    // SelectorTreeWalker.g3:106:1: repositoryhead : ( REPOSITORY | REP ) NAME ;
    [GrammarRule("repositoryhead")]
    private void repositoryhead()
    {

            CommonTree repository = null;
            CommonTree rep = null;
            CommonTree n = null;

        try
    	{
            // SelectorTreeWalker.g3:109:4: ( ( REPOSITORY | REP ) NAME )
            // SelectorTreeWalker.g3:110:4: ( REPOSITORY | REP ) NAME
            {
            	// SelectorTreeWalker.g3:110:4: ( REPOSITORY | REP )
            	int alt4 = 2;
            	int LA4_0 = input.LA(1);

            	if ( (LA4_0 == REPOSITORY) )
            	{
            	    alt4 = 1;
            	}
            	else if ( (LA4_0 == REP) )
            	{
            	    alt4 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 4, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt4) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:140:5: repository= REPOSITORY
            	        {
            	        	repository=(CommonTree)Match(input,REPOSITORY,Follow._REPOSITORY_in_repositoryhead141); 
            	         PrintSymbol(repository); 

            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:141:4: rep= REP
            	        {
            	        	rep=(CommonTree)Match(input,REP,Follow._REP_in_repositoryhead149); 
            	         PrintSymbol(rep); 

            	        }
            	        break;

            	}

            	n=(CommonTree)Match(input,NAME,Follow._NAME_in_repositoryhead157); 
            	 mCurrentRepository = RQ((n != null ? n.Text : null));

                                mbReplacingRepository = HasReplacement(mCurrentRepository);

                                PrintSymbol(n);

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "repositoryhead"


    // $ANTLR start "repositorymountrule"
    // SelectorTreeWalker.g3:132:1: repositorymountrule : MOUNT NAME ;
    [GrammarRule("repositorymountrule")]
    private void repositorymountrule()
    {

            CommonTree repositoryMount = null;
            CommonTree name = null;

        try
    	{
            // SelectorTreeWalker.g3:135:4: ( MOUNT NAME )
            // SelectorTreeWalker.g3:136:4: MOUNT NAME
            {
            	repositoryMount=(CommonTree)Match(input,MOUNT,Follow._MOUNT_in_repositorymountrule189); 
             PrintSymbol(repositoryMount); 
            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_repositorymountrule195); 
             PrintSymbol(name); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "repositorymountrule"


    // $ANTLR start "repositoryrootrule"
    // SelectorTreeWalker.g3:143:1: repositoryrootrule : ROOT NAME ;
    [GrammarRule("repositoryrootrule")]
    private void repositoryrootrule()
    {

            CommonTree repositoryRoot = null;
            CommonTree name = null;

        try
    	{
            // SelectorTreeWalker.g3:146:4: ( ROOT NAME )
            // SelectorTreeWalker.g3:147:4: ROOT NAME
            {
            	repositoryRoot=(CommonTree)Match(input,ROOT,Follow._ROOT_in_repositoryrootrule218); 
             PrintSymbol(repositoryRoot); 
            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_repositoryrootrule224); 
             PrintSymbol(name); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "repositoryrootrule"


    // $ANTLR start "repositorybody"
    // SelectorTreeWalker.g3:154:1: repositorybody : ( pathrule itembody )+ ;
    [GrammarRule("repositorybody")]
    private void repositorybody()
    {
        try
    	{
            // SelectorTreeWalker.g3:158:4: ( ( pathrule itembody )+ )
            // SelectorTreeWalker.g3:159:4: ( pathrule itembody )+
            {
            	// SelectorTreeWalker.g3:159:4: ( pathrule itembody )+
            	int cnt5 = 0;
            	do 
            	{
            	    int alt5 = 2;
            	    int LA5_0 = input.LA(1);
            	    if ( (LA5_0 == PATH) )
            	    {
            	        alt5 = 1;
            	    }


            	    switch (alt5) 
            		{
            			case 1 :
            			    // SelectorTreeWalker.g3:159:5: pathrule itembody
            			    {
            			    	PushFollow(Follow._pathrule_in_repositorybody246);
            			    	pathrule();
            			    	PopFollow();

            			    	PushFollow(Follow._itembody_in_repositorybody248);
            			    	itembody();
            			    	PopFollow();


            			    }
            			    break;

            			default:
            			    if (cnt5 >= 1) goto loop5;
            		            EarlyExitException eee = new EarlyExitException(5, input);
            		            throw eee;
            	    }
            	    cnt5++;
            	} while (true);

            	loop5:
            		;	// Stops C# compiler whining that label 'loop5' has no statements


            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "repositorybody"


    // $ANTLR start "pathrule"
    // SelectorTreeWalker.g3:161:1: pathrule : PATH NAME ( NORECURSIVE )? ;
    [GrammarRule("pathrule")]
    private void pathrule()
    {

            CommonTree path = null;
            CommonTree name = null;
            CommonTree norec = null;

        try
    	{
            // SelectorTreeWalker.g3:164:4: ( PATH NAME ( NORECURSIVE )? )
            // SelectorTreeWalker.g3:165:4: PATH NAME ( NORECURSIVE )?
            {

             mbReplacingBody = false; 
            	path=(CommonTree)Match(input,PATH,Follow._PATH_in_pathrule281); 
             PrintSymbol(path); 
            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_pathrule287); 
             PrintSymbol(name); 
            	// SelectorTreeWalker.g3:166:15: ( NORECURSIVE )?
            	int alt6 = 2;
            	int LA6_0 = input.LA(1);

            	if ( (LA6_0 == NORECURSIVE) )
            	{
            	    alt6 = 1;
            	}
            	switch (alt6) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:166:16: norec= NORECURSIVE
            	        {
            	        	norec=(CommonTree)Match(input,NORECURSIVE,Follow._NORECURSIVE_in_pathrule302); 
            	         PrintSymbol(norec); 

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
        }
        return ;
    }
    // $ANTLR end "pathrule"


    // $ANTLR start "itembody"
    // SelectorTreeWalker.g3:169:1: itembody : ( normalbranch | shelverule | taskperbranchrule | smartbranchrule ) ;
    [GrammarRule("itembody")]
    private void itembody()
    {

         mbReplacingBody = mbReplacingRepository; 
         if (mbReplacingBody) { mBuilder.Append(GetReplacement(mCurrentRepository)); } 

        try
    	{
            // SelectorTreeWalker.g3:177:4: ( ( normalbranch | shelverule | taskperbranchrule | smartbranchrule ) )
            // SelectorTreeWalker.g3:178:4: ( normalbranch | shelverule | taskperbranchrule | smartbranchrule )
            {
            	// SelectorTreeWalker.g3:178:4: ( normalbranch | shelverule | taskperbranchrule | smartbranchrule )
            	int alt7 = 4;
            	switch ( input.LA(1) ) 
            	{
            	case BR:
            	case BRANCH:
            	case LABEL:
            	case LB:
            		{
            	    alt7 = 1;
            	    }
            	    break;
            	case SH:
            	case SHELVE:
            		{
            	    alt7 = 2;
            	    }
            	    break;
            	case BRANCHPERTASK:
            		{
            	    alt7 = 3;
            	    }
            	    break;
            	case SMARTBRANCH:
            		{
            	    alt7 = 4;
            	    }
            	    break;
            		default:
            		    NoViableAltException nvae = new NoViableAltException("", 7, 0, input, 1);
            		    throw nvae;
            	}

            	switch (alt7) 
            		{
            		    case 1 :
            		        // SelectorTreeWalker.g3:179:9: normalbranch
            		        {
            		        	PushFollow(Follow._normalbranch_in_itembody338);
            		        	normalbranch();
            		        	PopFollow();


            		        }
            		        break;
            		    case 2 :
            		        // SelectorTreeWalker.g3:180:8: shelverule
            		        {
            		        	PushFollow(Follow._shelverule_in_itembody351);
            		        	shelverule();
            		        	PopFollow();


            		        }
            		        break;
            		    case 3 :
            		        // SelectorTreeWalker.g3:181:8: taskperbranchrule
            		        {
            		        	PushFollow(Follow._taskperbranchrule_in_itembody364);
            		        	taskperbranchrule();
            		        	PopFollow();


            		        }
            		        break;
            		    case 4 :
            		        // SelectorTreeWalker.g3:182:8: smartbranchrule
            		        {
            		        	PushFollow(Follow._smartbranchrule_in_itembody377);
            		        	smartbranchrule();
            		        	PopFollow();


            		        }
            		        break;

            		}

            	mbReplacingBody = false;

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "itembody"


    // $ANTLR start "normalbranch"
    // SelectorTreeWalker.g3:185:1: normalbranch : ( branchrule ( labelrule )? | labelrule ) ( checkoutrule )? ;
    [GrammarRule("normalbranch")]
    private void normalbranch()
    {
        try
    	{
            // SelectorTreeWalker.g3:188:4: ( ( branchrule ( labelrule )? | labelrule ) ( checkoutrule )? )
            // SelectorTreeWalker.g3:189:4: ( branchrule ( labelrule )? | labelrule ) ( checkoutrule )?
            {
            	// SelectorTreeWalker.g3:189:4: ( branchrule ( labelrule )? | labelrule )
            	int alt9 = 2;
            	int LA9_0 = input.LA(1);

            	if ( ((LA9_0 >= BR && LA9_0 <= BRANCH)) )
            	{
            	    alt9 = 1;
            	}
            	else if ( ((LA9_0 >= LABEL && LA9_0 <= LB)) )
            	{
            	    alt9 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 9, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt9) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:190:5: branchrule ( labelrule )?
            	        {
            	        	PushFollow(Follow._branchrule_in_normalbranch411);
            	        	branchrule();
            	        	PopFollow();

            	        	// SelectorTreeWalker.g3:191:8: ( labelrule )?
            	        	int alt8 = 2;
            	        	int LA8_0 = input.LA(1);

            	        	if ( ((LA8_0 >= LABEL && LA8_0 <= LB)) )
            	        	{
            	        	    alt8 = 1;
            	        	}
            	        	switch (alt8) 
            	        	{
            	        	    case 1 :
            	        	        // SelectorTreeWalker.g3:191:9: labelrule
            	        	        {
            	        	        	PushFollow(Follow._labelrule_in_normalbranch413);
            	        	        	labelrule();
            	        	        	PopFollow();


            	        	        }
            	        	        break;

            	        	}


            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:192:8: labelrule
            	        {
            	        	PushFollow(Follow._labelrule_in_normalbranch420);
            	        	labelrule();
            	        	PopFollow();


            	        }
            	        break;

            	}

            	// SelectorTreeWalker.g3:193:5: ( checkoutrule )?
            	int alt10 = 2;
            	int LA10_0 = input.LA(1);

            	if ( ((LA10_0 >= CHECKOUT && LA10_0 <= CO)) )
            	{
            	    alt10 = 1;
            	}
            	switch (alt10) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:193:6: checkoutrule
            	        {
            	        	PushFollow(Follow._checkoutrule_in_normalbranch424);
            	        	checkoutrule();
            	        	PopFollow();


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
        }
        return ;
    }
    // $ANTLR end "normalbranch"


    // $ANTLR start "branchrule"
    // SelectorTreeWalker.g3:195:1: branchrule : (branch= BRANCH | br= BR ) NAME ( (revno= REVNO NAME ) | (changeset= CHANGESET NAME ) )? ( (cutinheritance= CUTINHERITANCE NAME ) )? {...}?;
    [GrammarRule("branchrule")]
    private void branchrule()
    {

            CommonTree branch = null;
            CommonTree br = null;
            CommonTree name = null;
            CommonTree revno = null;
            CommonTree name2 = null;
            CommonTree changeset = null;
            CommonTree name3 = null;
            CommonTree cutinheritance = null;
            CommonTree name4 = null;

        try
    	{
            // SelectorTreeWalker.g3:197:4: ( (branch= BRANCH | br= BR ) NAME ( (revno= REVNO NAME ) | (changeset= CHANGESET NAME ) )? ( (cutinheritance= CUTINHERITANCE NAME ) )? {...}?)
            // SelectorTreeWalker.g3:198:4: (branch= BRANCH | br= BR ) NAME ( (revno= REVNO NAME ) | (changeset= CHANGESET NAME ) )? ( (cutinheritance= CUTINHERITANCE NAME ) )? {...}?
            {
            	// SelectorTreeWalker.g3:198:4: (branch= BRANCH | br= BR )
            	int alt11 = 2;
            	int LA11_0 = input.LA(1);

            	if ( (LA11_0 == BRANCH) )
            	{
            	    alt11 = 1;
            	}
            	else if ( (LA11_0 == BR) )
            	{
            	    alt11 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 11, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt11) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:219:5: branch= BRANCH
            	        {
            	        	branch=(CommonTree)Match(input,BRANCH,Follow._BRANCH_in_branchrule446); 

            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:220:8: br= BR
            	        {
            	        	br=(CommonTree)Match(input,BR,Follow._BR_in_branchrule452); 

            	        }
            	        break;

            	}

            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_branchrule458); 
            	// SelectorTreeWalker.g3:221:4: ( (revno= REVNO NAME ) | (changeset= CHANGESET NAME ) )?
            	int alt12 = 3;
            	int LA12_0 = input.LA(1);

            	if ( (LA12_0 == REVNO) )
            	{
            	    alt12 = 1;
            	}
            	else if ( (LA12_0 == CHANGESET) )
            	{
            	    alt12 = 2;
            	}
            	switch (alt12) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:221:5: (revno= REVNO NAME )
            	        {
            	        	// SelectorTreeWalker.g3:221:5: (revno= REVNO NAME )
            	        	// SelectorTreeWalker.g3:221:6: revno= REVNO NAME
            	        	{
            	        		revno=(CommonTree)Match(input,REVNO,Follow._REVNO_in_branchrule471); 
            	        		name2=(CommonTree)Match(input,NAME,Follow._NAME_in_branchrule475); 

            	        	}


            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:221:28: (changeset= CHANGESET NAME )
            	        {
            	        	// SelectorTreeWalker.g3:221:28: (changeset= CHANGESET NAME )
            	        	// SelectorTreeWalker.g3:221:29: changeset= CHANGESET NAME
            	        	{
            	        		changeset=(CommonTree)Match(input,CHANGESET,Follow._CHANGESET_in_branchrule492); 
            	        		name3=(CommonTree)Match(input,NAME,Follow._NAME_in_branchrule496); 

            	        	}


            	        }
            	        break;

            	}

            	// SelectorTreeWalker.g3:222:4: ( (cutinheritance= CUTINHERITANCE NAME ) )?
            	int alt13 = 2;
            	int LA13_0 = input.LA(1);

            	if ( (LA13_0 == CUTINHERITANCE) )
            	{
            	    alt13 = 1;
            	}
            	switch (alt13) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:222:5: (cutinheritance= CUTINHERITANCE NAME )
            	        {
            	        	// SelectorTreeWalker.g3:222:5: (cutinheritance= CUTINHERITANCE NAME )
            	        	// SelectorTreeWalker.g3:222:6: cutinheritance= CUTINHERITANCE NAME
            	        	{
            	        		cutinheritance=(CommonTree)Match(input,CUTINHERITANCE,Follow._CUTINHERITANCE_in_branchrule513); 
            	        		name4=(CommonTree)Match(input,NAME,Follow._NAME_in_branchrule517); 

            	        	}


            	        }
            	        break;

            	}

            	PrintSymbol(branch);PrintSymbol(br); PrintSymbol(name); PrintSymbol(revno); PrintSymbol(name2); PrintSymbol(changeset); PrintSymbol(name3); PrintSymbol(cutinheritance); PrintSymbol(name4); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "branchrule"


    // $ANTLR start "labelrule"
    // SelectorTreeWalker.g3:239:1: labelrule : (label= LABEL | lb= LB ) name= NAME ;
    [GrammarRule("labelrule")]
    private void labelrule()
    {

            CommonTree label = null;
            CommonTree lb = null;
            CommonTree name = null;

        try
    	{
            // SelectorTreeWalker.g3:241:4: ( (label= LABEL | lb= LB ) name= NAME )
            // SelectorTreeWalker.g3:242:4: (label= LABEL | lb= LB ) name= NAME
            {
            	// SelectorTreeWalker.g3:242:4: (label= LABEL | lb= LB )
            	int alt14 = 2;
            	int LA14_0 = input.LA(1);

            	if ( (LA14_0 == LABEL) )
            	{
            	    alt14 = 1;
            	}
            	else if ( (LA14_0 == LB) )
            	{
            	    alt14 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 14, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt14) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:253:5: label= LABEL
            	        {
            	        	label=(CommonTree)Match(input,LABEL,Follow._LABEL_in_labelrule549); 

            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:254:8: lb= LB
            	        {
            	        	lb=(CommonTree)Match(input,LB,Follow._LB_in_labelrule555); 

            	        }
            	        break;

            	}

            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_labelrule560); 
             PrintSymbol(label);PrintSymbol(lb); PrintSymbol(name); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "labelrule"


    // $ANTLR start "shelverule"
    // SelectorTreeWalker.g3:257:1: shelverule : (shelve= SHELVE | sh= SH ) NAME ;
    [GrammarRule("shelverule")]
    private void shelverule()
    {

            CommonTree shelve = null;
            CommonTree sh = null;
            CommonTree name = null;

        try
    	{
            // SelectorTreeWalker.g3:259:4: ( (shelve= SHELVE | sh= SH ) NAME )
            // SelectorTreeWalker.g3:260:4: (shelve= SHELVE | sh= SH ) NAME
            {
            	// SelectorTreeWalker.g3:260:4: (shelve= SHELVE | sh= SH )
            	int alt15 = 2;
            	int LA15_0 = input.LA(1);

            	if ( (LA15_0 == SHELVE) )
            	{
            	    alt15 = 1;
            	}
            	else if ( (LA15_0 == SH) )
            	{
            	    alt15 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 15, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt15) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:271:5: shelve= SHELVE
            	        {
            	        	shelve=(CommonTree)Match(input,SHELVE,Follow._SHELVE_in_shelverule588); 

            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:272:8: sh= SH
            	        {
            	        	sh=(CommonTree)Match(input,SH,Follow._SH_in_shelverule594); 

            	        }
            	        break;

            	}

            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_shelverule599); 
             PrintSymbol(shelve);PrintSymbol(sh); PrintSymbol(name); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "shelverule"


    // $ANTLR start "checkoutrule"
    // SelectorTreeWalker.g3:275:1: checkoutrule : (checkout= CHECKOUT | co= CO ) NAME ;
    [GrammarRule("checkoutrule")]
    private void checkoutrule()
    {

            CommonTree checkout = null;
            CommonTree co = null;
            CommonTree name = null;

        try
    	{
            // SelectorTreeWalker.g3:277:4: ( (checkout= CHECKOUT | co= CO ) NAME )
            // SelectorTreeWalker.g3:278:4: (checkout= CHECKOUT | co= CO ) NAME
            {
            	// SelectorTreeWalker.g3:278:4: (checkout= CHECKOUT | co= CO )
            	int alt16 = 2;
            	int LA16_0 = input.LA(1);

            	if ( (LA16_0 == CHECKOUT) )
            	{
            	    alt16 = 1;
            	}
            	else if ( (LA16_0 == CO) )
            	{
            	    alt16 = 2;
            	}
            	else 
            	{
            	    NoViableAltException nvae = new NoViableAltException("", 16, 0, input, 1);

            	    throw nvae;
            	}
            	switch (alt16) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:289:5: checkout= CHECKOUT
            	        {
            	        	checkout=(CommonTree)Match(input,CHECKOUT,Follow._CHECKOUT_in_checkoutrule627); 

            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:290:8: co= CO
            	        {
            	        	co=(CommonTree)Match(input,CO,Follow._CO_in_checkoutrule633); 

            	        }
            	        break;

            	}

            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_checkoutrule638); 
             PrintSymbol(checkout);PrintSymbol(co); PrintSymbol(name); 

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "checkoutrule"


    // $ANTLR start "taskperbranchrule"
    // SelectorTreeWalker.g3:292:1: taskperbranchrule : branchpertask= BRANCHPERTASK name= NAME ( (bl= BASELINE name2= NAME ) )? ;
    [GrammarRule("taskperbranchrule")]
    private void taskperbranchrule()
    {

            CommonTree branchpertask = null;
            CommonTree name = null;
            CommonTree bl = null;
            CommonTree name2 = null;

        try
    	{
            // SelectorTreeWalker.g3:294:4: (branchpertask= BRANCHPERTASK name= NAME ( (bl= BASELINE name2= NAME ) )? )
            // SelectorTreeWalker.g3:295:4: branchpertask= BRANCHPERTASK name= NAME ( (bl= BASELINE name2= NAME ) )?
            {
            	branchpertask=(CommonTree)Match(input,BRANCHPERTASK,Follow._BRANCHPERTASK_in_taskperbranchrule665); 
            	name=(CommonTree)Match(input,NAME,Follow._NAME_in_taskperbranchrule669); 
            	// SelectorTreeWalker.g3:296:4: ( (bl= BASELINE name2= NAME ) )?
            	int alt17 = 2;
            	int LA17_0 = input.LA(1);

            	if ( (LA17_0 == BASELINE) )
            	{
            	    alt17 = 1;
            	}
            	switch (alt17) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:296:5: (bl= BASELINE name2= NAME )
            	        {
            	        	// SelectorTreeWalker.g3:296:5: (bl= BASELINE name2= NAME )
            	        	// SelectorTreeWalker.g3:296:6: bl= BASELINE name2= NAME
            	        	{
            	        		bl=(CommonTree)Match(input,BASELINE,Follow._BASELINE_in_taskperbranchrule680); 
            	        		name2=(CommonTree)Match(input,NAME,Follow._NAME_in_taskperbranchrule684); 

            	        	}


            	        }
            	        break;

            	}

            	PrintSymbol(branchpertask);PrintSymbol(name);PrintSymbol(bl);PrintSymbol(name2);

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "taskperbranchrule"


    // $ANTLR start "smartbranchrule"
    // SelectorTreeWalker.g3:319:1: smartbranchrule : smartbranch= SMARTBRANCH NAME ( (changeset= CHANGESET name2= NAME ) | (label= LABEL name3= NAME ) )? ;
    [GrammarRule("smartbranchrule")]
    private void smartbranchrule()
    {

            CommonTree smartbranch = null;
            CommonTree NAME5 = null;
            CommonTree changeset = null;
            CommonTree name2 = null;
            CommonTree label = null;
            CommonTree name3 = null;

        try
    	{
            // SelectorTreeWalker.g3:322:4: (smartbranch= SMARTBRANCH NAME ( (changeset= CHANGESET name2= NAME ) | (label= LABEL name3= NAME ) )? )
            // SelectorTreeWalker.g3:323:4: smartbranch= SMARTBRANCH NAME ( (changeset= CHANGESET name2= NAME ) | (label= LABEL name3= NAME ) )?
            {
            	smartbranch=(CommonTree)Match(input,SMARTBRANCH,Follow._SMARTBRANCH_in_smartbranchrule713); 
            	NAME5=(CommonTree)Match(input,NAME,Follow._NAME_in_smartbranchrule717); 
            	// SelectorTreeWalker.g3:324:4: ( (changeset= CHANGESET name2= NAME ) | (label= LABEL name3= NAME ) )?
            	int alt18 = 3;
            	int LA18_0 = input.LA(1);

            	if ( (LA18_0 == CHANGESET) )
            	{
            	    alt18 = 1;
            	}
            	else if ( (LA18_0 == LABEL) )
            	{
            	    alt18 = 2;
            	}
            	switch (alt18) 
            	{
            	    case 1 :
            	        // SelectorTreeWalker.g3:324:5: (changeset= CHANGESET name2= NAME )
            	        {
            	        	// SelectorTreeWalker.g3:324:5: (changeset= CHANGESET name2= NAME )
            	        	// SelectorTreeWalker.g3:324:6: changeset= CHANGESET name2= NAME
            	        	{
            	        		changeset=(CommonTree)Match(input,CHANGESET,Follow._CHANGESET_in_smartbranchrule729); 
            	        		name2=(CommonTree)Match(input,NAME,Follow._NAME_in_smartbranchrule733); 

            	        	}


            	        }
            	        break;
            	    case 2 :
            	        // SelectorTreeWalker.g3:324:33: (label= LABEL name3= NAME )
            	        {
            	        	// SelectorTreeWalker.g3:324:33: (label= LABEL name3= NAME )
            	        	// SelectorTreeWalker.g3:324:34: label= LABEL name3= NAME
            	        	{
            	        		label=(CommonTree)Match(input,LABEL,Follow._LABEL_in_smartbranchrule748); 
            	        		name3=(CommonTree)Match(input,NAME,Follow._NAME_in_smartbranchrule752); 

            	        	}


            	        }
            	        break;

            	}

            	PrintSymbol(smartbranch);PrintSymbol(NAME5);PrintSymbol(changeset);PrintSymbol(name2);PrintSymbol(label);PrintSymbol(name3);

            }

        }
        catch (RecognitionException re)
    	{
            ReportError(re);
            Recover(input,re);
        }
        finally
    	{
        }
        return ;
    }
    // $ANTLR end "smartbranchrule"

    internal static readonly string[] tokenNames = new string[] {
        "<invalid>", 
        "<EOR>", 
        "<DOWN>", 
        "<UP>", 
        "BASELINE", 
        "BR", 
        "BRANCH", 
        "BRANCHPERTASK", 
        "CHANGESET", 
        "CHECKOUT", 
        "CO", 
        "COMMENT", 
        "CUTINHERITANCE", 
        "DIGIT", 
        "ID", 
        "INT", 
        "LABEL", 
        "LB", 
        "MOUNT", 
        "NAME", 
        "NL", 
        "NORECURSIVE", 
        "PATH", 
        "REP", 
        "REPOSITORY", 
        "REVNO", 
        "ROOT", 
        "SH", 
        "SHELVE", 
        "SMARTBRANCH", 
        "WS"
    };

    
    #region Follow sets
    private static class Follow {
    	public static readonly BitSet _repositoryrule_in_selector87 = new BitSet(new ulong[]{0x0000000000000000UL});
    	public static readonly BitSet _EOF_in_selector90 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _repositoryhead_in_repositoryrule109 = new BitSet(new ulong[]{0x0000000004440000UL});
    	public static readonly BitSet _repositorymountrule_in_repositoryrule111 = new BitSet(new ulong[]{0x0000000004400000UL});
    	public static readonly BitSet _repositoryrootrule_in_repositoryrule114 = new BitSet(new ulong[]{0x0000000000400000UL});
    	public static readonly BitSet _repositorybody_in_repositoryrule117 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _REPOSITORY_in_repositoryhead141 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _REP_in_repositoryhead149 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_repositoryhead157 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _MOUNT_in_repositorymountrule189 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_repositorymountrule195 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _ROOT_in_repositoryrootrule218 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_repositoryrootrule224 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _pathrule_in_repositorybody246 = new BitSet(new ulong[]{0x00000000380300E0UL});
    	public static readonly BitSet _itembody_in_repositorybody248 = new BitSet(new ulong[]{0x0000000000400002UL});
    	public static readonly BitSet _PATH_in_pathrule281 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_pathrule287 = new BitSet(new ulong[]{0x0000000000200002UL});
    	public static readonly BitSet _NORECURSIVE_in_pathrule302 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _normalbranch_in_itembody338 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _shelverule_in_itembody351 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _taskperbranchrule_in_itembody364 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _smartbranchrule_in_itembody377 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _branchrule_in_normalbranch411 = new BitSet(new ulong[]{0x0000000000030602UL});
    	public static readonly BitSet _labelrule_in_normalbranch413 = new BitSet(new ulong[]{0x0000000000000602UL});
    	public static readonly BitSet _labelrule_in_normalbranch420 = new BitSet(new ulong[]{0x0000000000000602UL});
    	public static readonly BitSet _checkoutrule_in_normalbranch424 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _BRANCH_in_branchrule446 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _BR_in_branchrule452 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_branchrule458 = new BitSet(new ulong[]{0x0000000002001102UL});
    	public static readonly BitSet _REVNO_in_branchrule471 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_branchrule475 = new BitSet(new ulong[]{0x0000000000001002UL});
    	public static readonly BitSet _CHANGESET_in_branchrule492 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_branchrule496 = new BitSet(new ulong[]{0x0000000000001002UL});
    	public static readonly BitSet _CUTINHERITANCE_in_branchrule513 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_branchrule517 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _LABEL_in_labelrule549 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _LB_in_labelrule555 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_labelrule560 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _SHELVE_in_shelverule588 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _SH_in_shelverule594 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_shelverule599 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _CHECKOUT_in_checkoutrule627 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _CO_in_checkoutrule633 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_checkoutrule638 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _BRANCHPERTASK_in_taskperbranchrule665 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_taskperbranchrule669 = new BitSet(new ulong[]{0x0000000000000012UL});
    	public static readonly BitSet _BASELINE_in_taskperbranchrule680 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_taskperbranchrule684 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _SMARTBRANCH_in_smartbranchrule713 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_smartbranchrule717 = new BitSet(new ulong[]{0x0000000000010102UL});
    	public static readonly BitSet _CHANGESET_in_smartbranchrule729 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_smartbranchrule733 = new BitSet(new ulong[]{0x0000000000000002UL});
    	public static readonly BitSet _LABEL_in_smartbranchrule748 = new BitSet(new ulong[]{0x0000000000080000UL});
    	public static readonly BitSet _NAME_in_smartbranchrule752 = new BitSet(new ulong[]{0x0000000000000002UL});
    }
    #endregion Follow sets
}
} // namespace 
