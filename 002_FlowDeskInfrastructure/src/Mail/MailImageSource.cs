namespace FlowDesk.Infrastructure.Mail;

/// <summary>Resolved mail image: either a remote URI or embedded bytes.</summary>
public sealed record MailImageSource(Uri Remote, MailImageData Embedded);
