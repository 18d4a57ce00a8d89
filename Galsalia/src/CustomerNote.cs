/*
 * Plain data records for a customer note, the proposal built from it and the receipt of the writes
 * it led to; they hold only public fields and no logic. A CustomerNote points to at most one
 * InboxProposal and one InboxReceipt. A proposal lists InboxEvent entries and questions, and a
 * receipt lists InboxWrite entries. String fields start empty and list fields start as empty
 * lists, so they need no null check unless code assigns null.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CalraDex{
sealed class CustomerNote{
 /// <summary>
 /// Schema and Revision both start at 1, not 0.
 /// </summary>
 public int Schema=1;
 public int Revision=1;
 public string Id="";
 public string Text="";
 public string CreatedAt="";
 /// <summary>
 /// A new note starts with status "saved".
 /// </summary>
 public string Status="saved";
 public string Clarification="";
 public string UpdatedAt="";
 public string LastError="";
 public string DecisionFeedback="";
 /// <summary>
 /// Unlike the string and list fields, Proposal and Receipt start null and must be checked before
 /// use.
 /// </summary>
 public InboxProposal Proposal;
 public InboxReceipt Receipt;
}
sealed class InboxProposal{
 public int NoteRevision;
 public string Id="";
 public string Summary="";
 public string CreatedAt="";
 public List<InboxEvent> Events=new List<InboxEvent>();
 public List<string> Questions=new List<string>();
}
sealed class InboxEvent{
 public string CustomerId="";
 public string ContextVersion="";
 public string Project="";
 public string Contact="";
 public string EventDate="";
 public string Summary="";
 public List<string> Facts=new List<string>();
 public List<string> Judgments=new List<string>();
 public List<string> TeamOpinions=new List<string>();
 public string Source="";
 public string NextAction="";
 public string Owner="";
 public string DueDate="";
 public List<string> OpenQuestions=new List<string>();
}
sealed class InboxCustomer{
 public string Id="";
 public string Name="";
 public string Relative="";
 public string Log="";
 public string State="";
 public string Overview="";
 public string Profile="";
}
sealed class InboxWrite{
 public bool Existed;
 public string Relative="";
 public string Before="";
 public string BeforeHash="";
 public string AfterHash="";
 public string Block="";
}
sealed class InboxReceipt{
 public string Id="";
 public string NoteId="";
 public string ProposalId="";
 public string At="";
 /// <summary>
 /// A receipt built without setting these gets status "prepared" and operation "apply".
 /// </summary>
 public string Status="prepared";
 public string Error="";
 public string Operation="apply";
 public string ParentReceiptId="";
 public List<InboxWrite> Writes=new List<InboxWrite>();
}
sealed class InboxAction{
 public bool Done;
 public string Id="";
 public string NoteId="";
 public string Customer="";
 public string Project="";
 public string Title="";
 public string Owner="";
 public string Due="";
}
}
