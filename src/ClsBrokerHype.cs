namespace fenteTo;

public class ClsBrokerHype : ClsBroker
{
    public ClsBrokerHype(ClsAgent agent, ClsAccount account) : base(agent, account)
    {
    }
}
