/*
 * Checks the integers that AD and AP return over SOAP, on the site itself and on the copies at
 * fwd/ and nowhere/, with user, password(s) and domain each sent encrypted. The cases expect 1, 0,
 * 2 or 3 depending on password, user, domain and whether anything answers.
 */
using Xunit;

public class DirectoryTests
{
    static int AD(string app, string user, string password, string domain)
    {
        return (int)Soap.Call(app, "AD", Soap.Enc("COINTEL", user), Soap.Enc("CONAME", password), Soap.Enc("COOFFICE", domain));
    }

    static int AP(string app, string user, string oldPassword, string newPassword, string domain)
    {
        return (int)Soap.Call(app, "AP", Soap.Enc("COINTEL", user), Soap.Enc("CONAME", oldPassword), Soap.Enc("CONEAR", newPassword), Soap.Enc("COOFFICE", domain));
    }

    [Fact]
    public void AD_accepts_the_right_password()
    {
        Assert.Equal(1, AD("", "alice", "Secret1", "corp.local"));
    }

    [Fact]
    public void AD_refuses_a_wrong_password_and_an_unknown_domain()
    {
        Assert.Equal(0, AD("", "alice", "secret1", "corp.local"));
        Assert.Equal(0, AD("", "nobody", "Secret1", "corp.local"));
        // A password differing only in case gives 0, as does an unknown user, while an unknown
        // domain gives the separate code 2.
        Assert.Equal(2, AD("", "alice", "Secret1", "other.local"));
    }

    [Fact]
    public void AP_changes_the_password()
    {
        Assert.Equal(1, AP("", "bob", "Passw0rd", "N3w(pass)", "corp.local"));
        Assert.Equal(1, AD("", "bob", "N3w(pass)", "corp.local"));
        Assert.Equal(0, AD("", "bob", "Passw0rd", "corp.local"));
        // Once changed, the old password is refused, and an AP given that old password as the
        // current one also gives 0.
        Assert.Equal(0, AP("", "bob", "Passw0rd", "Other1", "corp.local"));
    }

    [Fact]
    public void A_forwarding_copy_answers_as_the_first()
    {
        // Calls through fwd/ must give the same codes as direct calls, and the password changed
        // through it is seen afterwards by the first copy.
        Assert.Equal(1, AD("fwd/", "carol", "Winter2026", "corp.local"));
        Assert.Equal(0, AD("fwd/", "carol", "Summer2026", "corp.local"));
        Assert.Equal(2, AD("fwd/", "carol", "Winter2026", "other.local"));
        Assert.Equal(1, AP("fwd/", "carol", "Winter2026", "Summer2026", "corp.local"));
        Assert.Equal(1, AD("", "carol", "Summer2026", "corp.local"));
        Assert.Equal(0, AD("", "carol", "Winter2026", "corp.local"));
    }

    [Fact]
    public void A_forwarding_copy_answers_3_where_nothing_answers()
    {
        // With nothing answering behind nowhere/, both AD and AP give 3 instead of throwing.
        Assert.Equal(3, AD("nowhere/", "alice", "Secret1", "corp.local"));
        Assert.Equal(3, AP("nowhere/", "alice", "Secret1", "Secret2", "corp.local"));
    }
}
