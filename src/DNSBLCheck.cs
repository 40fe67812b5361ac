namespace DNSBLCheck
{
    /// <summary>
    /// None is first, so it is the default value.
    /// </summary>
    enum CheckState { None, Checking, NotListed, Listed, Timeout, Error }
    /// <summary>
    /// NxDomain is the DNS reply saying the name doesn't exist.
    /// </summary>
    enum DnsStatus { Ok, NxDomain, Timeout, Error }
}
