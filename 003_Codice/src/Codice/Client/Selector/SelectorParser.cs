using System;
using System.Collections.Generic;
using System.Collections;
using Antlr.Runtime;
using Stack = System.Collections.Generic.Stack<object>;
using IList       = System.Collections.IList;
using ArrayList   = System.Collections.ArrayList;
using Map         = System.Collections.IDictionary;
using HashMap     = System.Collections.Hashtable;

using Codice.CM.Common.Selectors;
using Antlr.Runtime.Tree;

namespace Codice.Client.Selector {
#pragma warning disable 219

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "3.5.1")]
[System.CLSCompliant(false)]
public class SelectorParser : Parser {
	internal static readonly string[] tokenNames = new string[] {
		"<invalid>", "<EOR>", "<DOWN>", "<UP>", "BASELINE", "BR", "BRANCH", 
		"BRANCHPERTASK", "CHANGESET", "CHECKOUT", "CO", "COMMENT", "CUTINHERITANCE", 
		"DIGIT", "ID", "INT", "LABEL", "LB", "MOUNT", "NAME", "NL", "NORECURSIVE", 
		"PATH", "REP", "REPOSITORY", "REVNO", "ROOT", "SH", "SHELVE", "SMARTBRANCH", 
		"WS"
	};
	public const int EOF = -1;
	public const int BASELINE = 4;
	public const int BR = 5;
	public const int BRANCH = 6;
	public const int BRANCHPERTASK = 7;
	public const int CHANGESET = 8;
	public const int CHECKOUT = 9;
	public const int CO = 10;
	public const int COMMENT = 11;
	public const int CUTINHERITANCE = 12;
	public const int DIGIT = 13;
	public const int ID = 14;
	public const int INT = 15;
	public const int LABEL = 16;
	public const int LB = 17;
	public const int MOUNT = 18;
	public const int NAME = 19;
	public const int NL = 20;
	public const int NORECURSIVE = 21;
	public const int PATH = 22;
	public const int REP = 23;
	public const int REPOSITORY = 24;
	public const int REVNO = 25;
	public const int ROOT = 26;
	public const int SH = 27;
	public const int SHELVE = 28;
	public const int SMARTBRANCH = 29;
	public const int WS = 30;

	        public SelectorParser(ITokenStream input)
			: this(input, new RecognizerSharedState()) {
        }

        private WorkspaceSelectorBuilder mBuilder = new WorkspaceSelectorBuilder();
        public WorkspaceSelector mWorkspaceSelector = null;
        public string Errors = string.Empty;



	public SelectorParser(ITokenStream input, RecognizerSharedState state)
		: base(input, state) {
		this.TreeAdaptor = new CommonTreeAdaptor();

	}	
	
	private ITreeAdaptor adaptor;

	public ITreeAdaptor TreeAdaptor
	{
	    get { return this.adaptor; }
	    set {
	    	this.adaptor = value;
	    }
	}

	    public override string[] TokenNames {
		get { return SelectorParser.tokenNames; }
    	}

    	public override string GrammarFileName {
		get { return "Selector.g3"; }
	}

        private string RQ(string s)
        {
            return s.Replace("\"", string.Empty).Replace("'", string.Empty);
        }

        public override void EmitErrorMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            Errors += msg + System.Environment.NewLine;
        }

	// $ANTLR start "selector"
	// Selector.g3:78:1: selector : ( repositoryrule )+ EOF ;
	[GrammarRule("selector")]
	public AstParserRuleReturnScope<CommonTree, IToken> selector() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken EOF2 = null;

		AstParserRuleReturnScope<CommonTree, IToken> repositoryrule1 = default(AstParserRuleReturnScope<CommonTree, IToken>);

		CommonTree EOF2_tree=null;
		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			// Selector.g3:79:17: ( repositoryrule )+
			int cnt1=0;
			do
			{
				int alt1=2;
				int LA1_0 = input.LA(1);

				if ((LA1_0==REP||LA1_0==REPOSITORY))
				{
					alt1=1;
				}


				switch (alt1)
				{
				case 1:
					// Selector.g3:0:0: repositoryrule
					{
					PushFollow(Follow._repositoryrule_in_selector97);
					repositoryrule1 = repositoryrule();
					PopFollow();

					adaptor.AddChild(root_0, repositoryrule1.Tree);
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
				;	// Stops C# compiler whinging that label 'loop1' has no statements

			EOF2=(IToken)Match(input,EOF,Follow._EOF_in_selector100);  
			EOF2_tree = (CommonTree)adaptor.Create(EOF2);
			adaptor.AddChild(root_0, EOF2_tree);

			mWorkspaceSelector = mBuilder.BuildWorkspaceSelector();

			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "selector"

	// $ANTLR start "repositoryrule"
	// Selector.g3:90:1: repositoryrule : repositoryhead ( repositorymountrule )? ( repositoryrootrule )? repositorybody ;
	[GrammarRule("repositoryrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> repositoryrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		AstParserRuleReturnScope<CommonTree, IToken> repositoryhead3 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> repositorymountrule4 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> repositoryrootrule5 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> repositorybody6 = default(AstParserRuleReturnScope<CommonTree, IToken>);


		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			PushFollow(Follow._repositoryhead_in_repositoryrule121);
			repositoryhead3 = repositoryhead();
			PopFollow();

			adaptor.AddChild(root_0, repositoryhead3.Tree);


				// Selector.g3:91:26: ( repositorymountrule )?
				int alt2=2;
				int LA2_0 = input.LA(1);

				if ((LA2_0==MOUNT))
				{
					alt2=1;
				}
				switch (alt2)
				{
				case 1:
					// Selector.g3:0:0: repositorymountrule
					{
					PushFollow(Follow._repositorymountrule_in_repositoryrule123);
					repositorymountrule4 = repositorymountrule();
					PopFollow();

					adaptor.AddChild(root_0, repositorymountrule4.Tree);

					}
					break;

				}


				// Selector.g3:91:48: ( repositoryrootrule )?
				int alt3=2;
				int LA3_0 = input.LA(1);

				if ((LA3_0==ROOT))
				{
					alt3=1;
				}
				switch (alt3)
				{
				case 1:
					// Selector.g3:0:0: repositoryrootrule
					{
					PushFollow(Follow._repositoryrootrule_in_repositoryrule126);
					repositoryrootrule5 = repositoryrootrule();
					PopFollow();

					adaptor.AddChild(root_0, repositoryrootrule5.Tree);

					}
					break;

				}

				PushFollow(Follow._repositorybody_in_repositoryrule129);
				repositorybody6 = repositorybody();
				PopFollow();

				adaptor.AddChild(root_0, repositorybody6.Tree);

				mBuilder.AddItemSelectors();
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "repositoryrule"

	// $ANTLR start "repositoryhead"
	// Selector.g3:101:1: repositoryhead : ( REP | REPOSITORY ) NAME ;
	[GrammarRule("repositoryhead")]
	private AstParserRuleReturnScope<CommonTree, IToken> repositoryhead() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME7 = null;
		IToken set8 = null;

		CommonTree NAME7_tree=null;
		CommonTree set8_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			set8=(IToken)input.LT(1);
			if (input.LA(1)==REP||input.LA(1)==REPOSITORY) {
				input.Consume();
				adaptor.AddChild(root_0, (CommonTree)adaptor.Create(set8));
				state.errorRecovery=false;
			}
			else {
				MismatchedSetException mse = new MismatchedSetException(null,input);
				throw mse;
			}

			NAME7=(IToken)Match(input,NAME,Follow._NAME_in_repositoryhead160); 
			NAME7_tree = (CommonTree)adaptor.Create(NAME7);
			adaptor.AddChild(root_0, NAME7_tree);

			mBuilder.CreateRepositorySelector(RQ((NAME7!=null?NAME7.Text:null)));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "repositoryhead"

	// $ANTLR start "repositorymountrule"
	// Selector.g3:109:1: repositorymountrule : MOUNT NAME ;
	[GrammarRule("repositorymountrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> repositorymountrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken MOUNT9 = null;
		IToken NAME10 = null;

		CommonTree MOUNT9_tree=null;
		CommonTree NAME10_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			MOUNT9=(IToken)Match(input,MOUNT,Follow._MOUNT_in_repositorymountrule181); 
			MOUNT9_tree = (CommonTree)adaptor.Create(MOUNT9);
			adaptor.AddChild(root_0, MOUNT9_tree);

			NAME10=(IToken)Match(input,NAME,Follow._NAME_in_repositorymountrule185); 
			NAME10_tree = (CommonTree)adaptor.Create(NAME10);
			adaptor.AddChild(root_0, NAME10_tree);

			mBuilder.GetCurrentRepositorySelector().mount = RQ((NAME10!=null?NAME10.Text:null));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "repositorymountrule"

	// $ANTLR start "repositoryrootrule"
	// Selector.g3:115:1: repositoryrootrule : ROOT NAME ;
	[GrammarRule("repositoryrootrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> repositoryrootrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken ROOT11 = null;
		IToken NAME12 = null;

		CommonTree ROOT11_tree=null;
		CommonTree NAME12_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			ROOT11=(IToken)Match(input,ROOT,Follow._ROOT_in_repositoryrootrule206); 
			ROOT11_tree = (CommonTree)adaptor.Create(ROOT11);
			adaptor.AddChild(root_0, ROOT11_tree);

			NAME12=(IToken)Match(input,NAME,Follow._NAME_in_repositoryrootrule210); 
			NAME12_tree = (CommonTree)adaptor.Create(NAME12);
			adaptor.AddChild(root_0, NAME12_tree);

			mBuilder.GetCurrentRepositorySelector().root = RQ((NAME12!=null?NAME12.Text:null));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "repositoryrootrule"

	// $ANTLR start "repositorybody"
	// Selector.g3:121:1: repositorybody : ( pathrule itembody )+ ;
	[GrammarRule("repositorybody")]
	private AstParserRuleReturnScope<CommonTree, IToken> repositorybody() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		AstParserRuleReturnScope<CommonTree, IToken> pathrule13 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> itembody14 = default(AstParserRuleReturnScope<CommonTree, IToken>);


		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			// Selector.g3:122:9: ( pathrule itembody )+
			int cnt4=0;
			do
			{
				int alt4=2;
				int LA4_0 = input.LA(1);

				if ((LA4_0==PATH))
				{
					alt4=1;
				}


				switch (alt4)
				{
				case 1:
					// Selector.g3:122:10: pathrule itembody
					{
					PushFollow(Follow._pathrule_in_repositorybody232);
					pathrule13 = pathrule();
					PopFollow();

					adaptor.AddChild(root_0, pathrule13.Tree);

					PushFollow(Follow._itembody_in_repositorybody234);
					itembody14 = itembody();
					PopFollow();

					adaptor.AddChild(root_0, itembody14.Tree);

					}
					break;

				default:
					if (cnt4 >= 1) goto loop4;
					EarlyExitException eee = new EarlyExitException(4, input);
					throw eee;
				}
				cnt4++;
			} while (true);
			loop4:
				;	// Stops C# compiler whinging that label 'loop4' has no statements

			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "repositorybody"

	// $ANTLR start "pathrule"
	// Selector.g3:124:1: pathrule : PATH NAME ( NORECURSIVE )? ;
	[GrammarRule("pathrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> pathrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME15 = null;
		IToken PATH16 = null;
		IToken NORECURSIVE17 = null;

		CommonTree NAME15_tree=null;
		CommonTree PATH16_tree=null;
		CommonTree NORECURSIVE17_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			PATH16=(IToken)Match(input,PATH,Follow._PATH_in_pathrule255); 
			PATH16_tree = (CommonTree)adaptor.Create(PATH16);
			adaptor.AddChild(root_0, PATH16_tree);

			NAME15=(IToken)Match(input,NAME,Follow._NAME_in_pathrule259); 
			NAME15_tree = (CommonTree)adaptor.Create(NAME15);
			adaptor.AddChild(root_0, NAME15_tree);

			mBuilder.CreateItemSelector(RQ((NAME15!=null?NAME15.Text:null)));

			// Selector.g3:127:9: ( NORECURSIVE )?
			int alt5=2;
			int LA5_0 = input.LA(1);

			if ((LA5_0==NORECURSIVE))
			{
				alt5=1;
			}
			switch (alt5)
			{
			case 1:
				// Selector.g3:127:11: NORECURSIVE
				{
				NORECURSIVE17=(IToken)Match(input,NORECURSIVE,Follow._NORECURSIVE_in_pathrule272); 
				NORECURSIVE17_tree = (CommonTree)adaptor.Create(NORECURSIVE17);
				adaptor.AddChild(root_0, NORECURSIVE17_tree);

				mBuilder.GetCurrentItemSelector().recursive = false;
				}
				break;

			}

			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "pathrule"

	// $ANTLR start "itembody"
	// Selector.g3:134:1: itembody : ( ( branchrule ( labelrule )? | labelrule ) ( checkoutrule )? | shelverule | taskperbranchrule | smartbranchrule );
	[GrammarRule("itembody")]
	private AstParserRuleReturnScope<CommonTree, IToken> itembody() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		AstParserRuleReturnScope<CommonTree, IToken> branchrule18 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> labelrule19 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> labelrule20 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> checkoutrule21 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> shelverule22 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> taskperbranchrule23 = default(AstParserRuleReturnScope<CommonTree, IToken>);
		AstParserRuleReturnScope<CommonTree, IToken> smartbranchrule24 = default(AstParserRuleReturnScope<CommonTree, IToken>);


		try
		{
			int alt9=4;
			switch (input.LA(1))
			{
			case BR:
			case BRANCH:
			case LABEL:
			case LB:
				{
				alt9=1;
				}
				break;
			case SH:
			case SHELVE:
				{
				alt9=2;
				}
				break;
			case BRANCHPERTASK:
				{
				alt9=3;
				}
				break;
			case SMARTBRANCH:
				{
				alt9=4;
				}
				break;
			default:
				{
				NoViableAltException nvae = new NoViableAltException("", 9, 0, input, 1);
				throw nvae;
				}
			}

			switch (alt9)
			{
			case 1:
				// Selector.g3:135:5: ( branchrule ( labelrule )? | labelrule ) ( checkoutrule )?
				{
				root_0 = (CommonTree)adaptor.Nil();

				// ( branchrule ( labelrule )? | labelrule )
				int alt7=2;
				int LA7_0 = input.LA(1);

				if ((LA7_0==BR||LA7_0==BRANCH))
				{
					alt7=1;
				}
				else if ((LA7_0==LABEL||LA7_0==LB))
				{
					alt7=2;
				}
				else
				{
					NoViableAltException nvae = new NoViableAltException("", 7, 0, input, 1);
					throw nvae;
				}
				switch (alt7)
				{
				case 1:
					// branchrule ( labelrule )?
					{
					PushFollow(Follow._branchrule_in_itembody299);
					branchrule18 = branchrule();
					PopFollow();

					adaptor.AddChild(root_0, branchrule18.Tree);

					// ( labelrule )?
					int alt6=2;
					int LA6_0 = input.LA(1);

					if ((LA6_0==LABEL||LA6_0==LB))
					{
						alt6=1;
					}
					switch (alt6)
					{
					case 1:
						// Selector.g3:0:0: labelrule
						{
						PushFollow(Follow._labelrule_in_itembody302);
						labelrule19 = labelrule();
						PopFollow();

						adaptor.AddChild(root_0, labelrule19.Tree);

						}
						break;

					}
					}
					break;
				case 2:
					// labelrule
					{
					PushFollow(Follow._labelrule_in_itembody310);
					labelrule20 = labelrule();
					PopFollow();

					adaptor.AddChild(root_0, labelrule20.Tree);

					}
					break;

				}

				// ( checkoutrule )?
				int alt8=2;
				int LA8_0 = input.LA(1);

				if ((LA8_0==CHECKOUT||LA8_0==CO))
				{
					alt8=1;
				}
				switch (alt8)
				{
				case 1:
					// Selector.g3:0:0: checkoutrule
					{
					PushFollow(Follow._checkoutrule_in_itembody315);
					checkoutrule21 = checkoutrule();
					PopFollow();

					adaptor.AddChild(root_0, checkoutrule21.Tree);

					}
					break;

				}

				}
				break;
			case 2:
				// Selector.g3:137:16: shelverule
				{
				root_0 = (CommonTree)adaptor.Nil();

				PushFollow(Follow._shelverule_in_itembody330);
				shelverule22 = shelverule();
				PopFollow();

				adaptor.AddChild(root_0, shelverule22.Tree);

				}
				break;
			case 3:
				// Selector.g3:138:16: taskperbranchrule
				{
				root_0 = (CommonTree)adaptor.Nil();

				PushFollow(Follow._taskperbranchrule_in_itembody342);
				taskperbranchrule23 = taskperbranchrule();
				PopFollow();

				adaptor.AddChild(root_0, taskperbranchrule23.Tree);

				}
				break;
			case 4:
				// Selector.g3:139:16: smartbranchrule
				{
				root_0 = (CommonTree)adaptor.Nil();

				PushFollow(Follow._smartbranchrule_in_itembody354);
				smartbranchrule24 = smartbranchrule();
				PopFollow();

				adaptor.AddChild(root_0, smartbranchrule24.Tree);

				}
				break;

			}
			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "itembody"

	// $ANTLR start "branchrule"
	// Selector.g3:142:1: branchrule : ( BR | BRANCH ) NAME ( REVNO NAME | CHANGESET NAME )? ( CUTINHERITANCE NAME )? ;
	[GrammarRule("branchrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> branchrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME25 = null;
		IToken NAME27 = null;
		IToken NAME29 = null;
		IToken NAME30 = null;
		IToken REVNO26 = null;
		IToken CUTINHERITANCE31 = null;
		IToken set32 = null;
		IToken CHANGESET33 = null;

		CommonTree NAME25_tree=null;
		CommonTree NAME27_tree=null;
		CommonTree NAME29_tree=null;
		CommonTree NAME30_tree=null;
		CommonTree REVNO26_tree=null;
		CommonTree CUTINHERITANCE31_tree=null;
		CommonTree set32_tree=null;
		CommonTree CHANGESET33_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			set32=(IToken)input.LT(1);
			if (input.LA(1)==BR||input.LA(1)==BRANCH) {
				input.Consume();
				adaptor.AddChild(root_0, (CommonTree)adaptor.Create(set32));
				state.errorRecovery=false;
			}
			else {
				MismatchedSetException mse = new MismatchedSetException(null,input);
				throw mse;
			}

			NAME25=(IToken)Match(input,NAME,Follow._NAME_in_branchrule383); 
			NAME25_tree = (CommonTree)adaptor.Create(NAME25);
			adaptor.AddChild(root_0, NAME25_tree);

			mBuilder.CreateBranchSelector(RQ((NAME25!=null?NAME25.Text:null)));

			// Selector.g3:145:5: ( REVNO NAME | CHANGESET NAME )?
			int alt7=3;
			int LA7_0 = input.LA(1);

			if ((LA7_0==REVNO))
			{
				alt7=1;
			}
			else if ((LA7_0==CHANGESET))
			{
				alt7=2;
			}
			switch (alt7)
			{
			case 1:
				// Selector.g3:145:6: REVNO NAME
				{
				REVNO26=(IToken)Match(input,REVNO,Follow._REVNO_in_branchrule398); 
				REVNO26_tree = (CommonTree)adaptor.Create(REVNO26);
				adaptor.AddChild(root_0, REVNO26_tree);

				NAME27=(IToken)Match(input,NAME,Follow._NAME_in_branchrule402); 
				NAME27_tree = (CommonTree)adaptor.Create(NAME27);
				adaptor.AddChild(root_0, NAME27_tree);

				mBuilder.GetCurrentItemSelector().branch.revno = RQ((NAME27!=null?NAME27.Text:null));
				}
				break;
			case 2:
				// Selector.g3:146:7: CHANGESET NAME
				{
				CHANGESET33=(IToken)Match(input,CHANGESET,Follow._CHANGESET_in_branchrule422); 
				CHANGESET33_tree = (CommonTree)adaptor.Create(CHANGESET33);
				adaptor.AddChild(root_0, CHANGESET33_tree);

				NAME29=(IToken)Match(input,NAME,Follow._NAME_in_branchrule426); 
				NAME29_tree = (CommonTree)adaptor.Create(NAME29);
				adaptor.AddChild(root_0, NAME29_tree);

				mBuilder.GetCurrentItemSelector().branch.changeset = RQ((NAME29!=null?NAME29.Text:null));
				}
				break;

			}

			// Selector.g3:149:5: ( CUTINHERITANCE NAME )?
			int alt8=2;
			int LA8_0 = input.LA(1);

			if ((LA8_0==CUTINHERITANCE))
			{
				alt8=1;
			}
			switch (alt8)
			{
			case 1:
				// Selector.g3:150:9: CUTINHERITANCE NAME
				{
				CUTINHERITANCE31=(IToken)Match(input,CUTINHERITANCE,Follow._CUTINHERITANCE_in_branchrule445); 
				CUTINHERITANCE31_tree = (CommonTree)adaptor.Create(CUTINHERITANCE31);
				adaptor.AddChild(root_0, CUTINHERITANCE31_tree);

				NAME30=(IToken)Match(input,NAME,Follow._NAME_in_branchrule449); 
				NAME30_tree = (CommonTree)adaptor.Create(NAME30);
				adaptor.AddChild(root_0, NAME30_tree);

				mBuilder.GetCurrentItemSelector().branch.cutInheritance =
					                RQ((NAME30!=null?NAME30.Text:null));
				}
				break;

			}
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "branchrule"

	// $ANTLR start "labelrule"
	// Selector.g3:154:1: labelrule : ( LABEL | LB ) NAME ;
	[GrammarRule("labelrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> labelrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME34 = null;
		IToken set35 = null;

		CommonTree NAME34_tree=null;
		CommonTree set35_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			set35=(IToken)input.LT(1);
			if ((input.LA(1) >= LABEL && input.LA(1) <= LB)) {
				input.Consume();
				adaptor.AddChild(root_0, (CommonTree)adaptor.Create(set35));
				state.errorRecovery=false;
			}
			else {
				MismatchedSetException mse = new MismatchedSetException(null,input);
				throw mse;
			}

			NAME34=(IToken)Match(input,NAME,Follow._NAME_in_labelrule482); 
			NAME34_tree = (CommonTree)adaptor.Create(NAME34);
			adaptor.AddChild(root_0, NAME34_tree);

			mBuilder.CreateLabelSelector(RQ((NAME34!=null?NAME34.Text:null)));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "labelrule"

	// $ANTLR start "shelverule"
	// Selector.g3:156:1: shelverule : ( SH | SHELVE ) NAME ;
	[GrammarRule("shelverule")]
	private AstParserRuleReturnScope<CommonTree, IToken> shelverule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME36 = null;
		IToken set37 = null;

		CommonTree NAME36_tree=null;
		CommonTree set37_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			set37=(IToken)input.LT(1);
			if ((input.LA(1) >= SH && input.LA(1) <= SHELVE)) {
				input.Consume();
				adaptor.AddChild(root_0, (CommonTree)adaptor.Create(set37));
				state.errorRecovery=false;
			}
			else {
				MismatchedSetException mse = new MismatchedSetException(null,input);
				throw mse;
			}

			NAME36=(IToken)Match(input,NAME,Follow._NAME_in_shelverule511); 
			NAME36_tree = (CommonTree)adaptor.Create(NAME36);
			adaptor.AddChild(root_0, NAME36_tree);

			mBuilder.CreateShelveSelector(RQ((NAME36!=null?NAME36.Text:null)));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "shelverule"

	// $ANTLR start "checkoutrule"
	// Selector.g3:159:1: checkoutrule : ( CO | CHECKOUT ) NAME ;
	[GrammarRule("checkoutrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> checkoutrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME38 = null;
		IToken set39 = null;

		CommonTree NAME38_tree=null;
		CommonTree set39_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			set39=(IToken)input.LT(1);
			if ((input.LA(1) >= CHECKOUT && input.LA(1) <= CO)) {
				input.Consume();
				adaptor.AddChild(root_0, (CommonTree)adaptor.Create(set39));
				state.errorRecovery=false;
			}
			else {
				MismatchedSetException mse = new MismatchedSetException(null,input);
				throw mse;
			}

			NAME38=(IToken)Match(input,NAME,Follow._NAME_in_checkoutrule540); 
			NAME38_tree = (CommonTree)adaptor.Create(NAME38);
			adaptor.AddChild(root_0, NAME38_tree);

			mBuilder.CreateCheckoutBranch(RQ((NAME38!=null?NAME38.Text:null)));
			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "checkoutrule"

	// $ANTLR start "taskperbranchrule"
	// Selector.g3:163:2: taskperbranchrule : BRANCHPERTASK NAME ( BASELINE NAME )? ;
	[GrammarRule("taskperbranchrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> taskperbranchrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME40 = null;
		IToken NAME41 = null;
		IToken BRANCHPERTASK42 = null;
		IToken BASELINE43 = null;

		CommonTree NAME40_tree=null;
		CommonTree NAME41_tree=null;
		CommonTree BRANCHPERTASK42_tree=null;
		CommonTree BASELINE43_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			BRANCHPERTASK42=(IToken)Match(input,BRANCHPERTASK,Follow._BRANCHPERTASK_in_taskperbranchrule559); 
			BRANCHPERTASK42_tree = (CommonTree)adaptor.Create(BRANCHPERTASK42);
			adaptor.AddChild(root_0, BRANCHPERTASK42_tree);

			NAME40=(IToken)Match(input,NAME,Follow._NAME_in_taskperbranchrule563); 
			NAME40_tree = (CommonTree)adaptor.Create(NAME40);
			adaptor.AddChild(root_0, NAME40_tree);

			string branchName = RQ((NAME40!=null?NAME40.Text:null));
					mBuilder.CreateBranchSelector(branchName);
					mBuilder.CreateCheckoutBranch(branchName);

			// Selector.g3:166:9: ( BASELINE NAME )?
			int alt10=2;
			int LA10_0 = input.LA(1);

			if ((LA10_0==BASELINE))
			{
				alt10=1;
			}
			switch (alt10)
			{
			case 1:
				// Selector.g3:167:6: BASELINE NAME
				{
				BASELINE43=(IToken)Match(input,BASELINE,Follow._BASELINE_in_taskperbranchrule582); 
				BASELINE43_tree = (CommonTree)adaptor.Create(BASELINE43);
				adaptor.AddChild(root_0, BASELINE43_tree);

				NAME41=(IToken)Match(input,NAME,Follow._NAME_in_taskperbranchrule586); 
				NAME41_tree = (CommonTree)adaptor.Create(NAME41);
				adaptor.AddChild(root_0, NAME41_tree);

				mBuilder.CreateLabelSelector(RQ((NAME41!=null?NAME41.Text:null)));
				}
				break;

			}

			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "taskperbranchrule"

	// $ANTLR start "smartbranchrule"
	// Selector.g3:173:2: smartbranchrule : SMARTBRANCH NAME ( CHANGESET NAME | LABEL NAME )? ;
	[GrammarRule("smartbranchrule")]
	private AstParserRuleReturnScope<CommonTree, IToken> smartbranchrule() {
		AstParserRuleReturnScope<CommonTree, IToken> retval = new AstParserRuleReturnScope<CommonTree, IToken>();
		retval.Start = input.LT(1);

		CommonTree root_0 = null;

		IToken NAME44 = null;
		IToken NAME45 = null;
		IToken NAME46 = null;
		IToken SMARTBRANCH47 = null;
		IToken CHANGESET48 = null;
		IToken LABEL49 = null;

		CommonTree NAME44_tree=null;
		CommonTree NAME45_tree=null;
		CommonTree NAME46_tree=null;
		CommonTree SMARTBRANCH47_tree=null;
		CommonTree CHANGESET48_tree=null;
		CommonTree LABEL49_tree=null;

		try
		{
			{
			root_0 = (CommonTree)adaptor.Nil();

			SMARTBRANCH47=(IToken)Match(input,SMARTBRANCH,Follow._SMARTBRANCH_in_smartbranchrule611); 
			SMARTBRANCH47_tree = (CommonTree)adaptor.Create(SMARTBRANCH47);
			adaptor.AddChild(root_0, SMARTBRANCH47_tree);

			NAME44=(IToken)Match(input,NAME,Follow._NAME_in_smartbranchrule615); 
			NAME44_tree = (CommonTree)adaptor.Create(NAME44);
			adaptor.AddChild(root_0, NAME44_tree);

			string branchName = RQ((NAME44!=null?NAME44.Text:null));
					mBuilder.CreateSmartBranchSelector(branchName);

			// Selector.g3:176:9: ( CHANGESET NAME | LABEL NAME )?
			int alt11=3;
			int LA11_0 = input.LA(1);

			if ((LA11_0==CHANGESET))
			{
				alt11=1;
			}
			else if ((LA11_0==LABEL))
			{
				alt11=2;
			}
			switch (alt11)
			{
			case 1:
				// Selector.g3:177:6: CHANGESET NAME
				{
				CHANGESET48=(IToken)Match(input,CHANGESET,Follow._CHANGESET_in_smartbranchrule639); 
				CHANGESET48_tree = (CommonTree)adaptor.Create(CHANGESET48);
				adaptor.AddChild(root_0, CHANGESET48_tree);

				NAME45=(IToken)Match(input,NAME,Follow._NAME_in_smartbranchrule643); 
				NAME45_tree = (CommonTree)adaptor.Create(NAME45);
				adaptor.AddChild(root_0, NAME45_tree);

				mBuilder.GetCurrentItemSelector().branch.changeset = RQ((NAME45!=null?NAME45.Text:null));
				}
				break;
			case 2:
				// Selector.g3:178:10: LABEL NAME
				{
				LABEL49=(IToken)Match(input,LABEL,Follow._LABEL_in_smartbranchrule662); 
				LABEL49_tree = (CommonTree)adaptor.Create(LABEL49);
				adaptor.AddChild(root_0, LABEL49_tree);

				NAME46=(IToken)Match(input,NAME,Follow._NAME_in_smartbranchrule666); 
				NAME46_tree = (CommonTree)adaptor.Create(NAME46);
				adaptor.AddChild(root_0, NAME46_tree);

				mBuilder.CreateLabelSelector(RQ((NAME46!=null?NAME46.Text:null)));
				}
				break;

			}

			}

			retval.Stop = input.LT(-1);

			retval.Tree = (CommonTree)adaptor.RulePostProcessing(root_0);
			adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);

		}
		catch (RecognitionException re) {
			ReportError(re);
			Recover(input,re);
			retval.Tree = (CommonTree)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);

		}
		finally
		{
		}
		return retval;
	}
	// $ANTLR end "smartbranchrule"

	#region Follow sets
	private static class Follow {
		public static readonly BitSet _repositoryrule_in_selector97 = new BitSet(new ulong[]{0x0000000000000000UL});
		public static readonly BitSet _EOF_in_selector100 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _repositoryhead_in_repositoryrule121 = new BitSet(new ulong[]{0x0000000004440000UL});
		public static readonly BitSet _repositorymountrule_in_repositoryrule123 = new BitSet(new ulong[]{0x0000000004400000UL});
		public static readonly BitSet _repositoryrootrule_in_repositoryrule126 = new BitSet(new ulong[]{0x0000000000400000UL});
		public static readonly BitSet _repositorybody_in_repositoryrule129 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _set_in_repositoryhead150 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_repositoryhead160 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _MOUNT_in_repositorymountrule181 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_repositorymountrule185 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _ROOT_in_repositoryrootrule206 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_repositoryrootrule210 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _pathrule_in_repositorybody232 = new BitSet(new ulong[]{0x00000000380300E0UL});
		public static readonly BitSet _itembody_in_repositorybody234 = new BitSet(new ulong[]{0x0000000000400002UL});
		public static readonly BitSet _PATH_in_pathrule255 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_pathrule259 = new BitSet(new ulong[]{0x0000000000200002UL});
		public static readonly BitSet _NORECURSIVE_in_pathrule272 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _branchrule_in_itembody299 = new BitSet(new ulong[]{0x0000000000030602UL});
		public static readonly BitSet _labelrule_in_itembody302 = new BitSet(new ulong[]{0x0000000000000602UL});
		public static readonly BitSet _labelrule_in_itembody310 = new BitSet(new ulong[]{0x0000000000000602UL});
		public static readonly BitSet _checkoutrule_in_itembody315 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _shelverule_in_itembody330 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _taskperbranchrule_in_itembody342 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _smartbranchrule_in_itembody354 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _set_in_branchrule373 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_branchrule383 = new BitSet(new ulong[]{0x0000000002001102UL});
		public static readonly BitSet _REVNO_in_branchrule398 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_branchrule402 = new BitSet(new ulong[]{0x0000000000001002UL});
		public static readonly BitSet _CHANGESET_in_branchrule422 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_branchrule426 = new BitSet(new ulong[]{0x0000000000001002UL});
		public static readonly BitSet _CUTINHERITANCE_in_branchrule445 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_branchrule449 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _set_in_labelrule472 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_labelrule482 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _set_in_shelverule501 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_shelverule511 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _set_in_checkoutrule530 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_checkoutrule540 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _BRANCHPERTASK_in_taskperbranchrule559 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_taskperbranchrule563 = new BitSet(new ulong[]{0x0000000000000012UL});
		public static readonly BitSet _BASELINE_in_taskperbranchrule582 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_taskperbranchrule586 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _SMARTBRANCH_in_smartbranchrule611 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_smartbranchrule615 = new BitSet(new ulong[]{0x0000000000010102UL});
		public static readonly BitSet _CHANGESET_in_smartbranchrule639 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_smartbranchrule643 = new BitSet(new ulong[]{0x0000000000000002UL});
		public static readonly BitSet _LABEL_in_smartbranchrule662 = new BitSet(new ulong[]{0x0000000000080000UL});
		public static readonly BitSet _NAME_in_smartbranchrule666 = new BitSet(new ulong[]{0x0000000000000002UL});
	}
	#endregion Follow sets
}
} // namespace Codice.Client.Selector
