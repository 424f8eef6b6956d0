/*
 * Serializable loan record with its size, term in days, interest and days left. Sign turns the
 * status from its default, Unsigned, to Signed and stores the signing time.
 */
using System;

[Serializable]
public class Loan : GlobalEntity
{
    public enum Status { Unsigned = 0, Signed = 1 }
    public Status         status;
    public float          initialLoanSize;
    public int            initialDaysAmount;
    public float          interest;
    public int            daysLeft;
    public DateTime       signDateTime;

    public void Sign(DateTime signDateTime)
    {
        status = Status.Signed;
        this.signDateTime = signDateTime;
    }
}
