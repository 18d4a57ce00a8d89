using System.Collections.Generic;

namespace CalraDex
{
    /// <summary>
    /// A change request for a ticket. Revision is 0 and every string empty until the caller sets
    /// them; Kind defaults to "review".
    /// </summary>
    internal sealed class DecisionRequest
    {
        public int Revision;
        public string RequestId="";
        public string CustomerId="";
        public string ContextVersion="";
        public string Title="";
        public string Question="";
        public string Recommendation="";
        public string Kind="review";
        /// <summary>
        /// Sources starts as an empty array, not null, so it can be enumerated without a check.
        /// </summary>
        public string[] Sources=new string[0];
    }
    internal sealed class DecisionEvent
    {
        public string At="",Actor="",Action="",Comment="";
    }
    /// <summary>
    /// Status starts as "pending"; the lease fields and OutputHashes hold data for a decision
    /// awaiting review.
    /// </summary>
    internal sealed class DecisionTicket
    {
        /// <summary>
        /// A new ticket starts at schema 1 and revision 1.
        /// </summary>
        public int Schema=1,Revision=1;
        public string Id="",CustomerId="",Customer="",ContextVersion="",Title="",Question="",
                      Recommendation="",Kind="review",Status="pending",Feedback="",CreatedAt="",UpdatedAt="",
                      LeaseHash="",LeaseUntil="",Result="";
        /// <summary>
        /// Sources and Outputs start empty, not null.
        /// </summary>
        public string[] Sources=new string[0],Outputs=new string[0];
        public Dictionary<string,string> OutputHashes=new Dictionary<string,string>();
        public List<DecisionEvent> History=new List<DecisionEvent>();
    }
}
