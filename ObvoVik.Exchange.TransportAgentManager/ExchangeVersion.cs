namespace ObvoVik.Exchange.TransportAgentManager
{
    /// <summary>
    /// Exchange version compatibles with protection transport agent
    /// </summary>
    enum ExchangeVersion
    {
        Unknown = 0,
        v2003 = 1,
        v2007 = 2,
        v2010 = 3,
        v2013 = 4,
        v2016 = 5,
        v2019 = 6
    }
}
