using System.ServiceModel;

// The request and response messages of IRegister, the registration web service's contract.
// Nothing here reads their members, so each is an empty message contract.
[MessageContract]
public class RetrieveRequest
{
}

[MessageContract]
public class RetrieveResponse
{
}

[MessageContract]
public class SubmitRequest
{
}

[MessageContract]
public class SubmitResponse
{
}

[MessageContract]
public class SubmitCRMCredentialsRequest
{
}

[MessageContract]
public class SubmitCRMCredentialsResponse
{
}

[MessageContract]
public class UnsubscribeRequest
{
}

[MessageContract]
public class UnsubscribeResponse
{
}

[MessageContract]
public class GetLicenseKeyRequest
{
}

[MessageContract]
public class GetLicenseKeyResponse
{
}
