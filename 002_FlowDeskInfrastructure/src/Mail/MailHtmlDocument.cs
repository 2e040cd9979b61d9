/*
 * Immutable value bundling mail HTML with its distinct remote images and links, a blocked-images
 * flag and an image map.
 */
using System.Collections.Generic;
using FlowDesk.Core.Models;

namespace FlowDesk.Infrastructure.Mail;

public sealed record MailHtmlDocument(
    string Html,
    IReadOnlySet<string> RemoteImages,
    IReadOnlySet<string> Links,
    bool HasBlockedImages,
    IReadOnlyDictionary<string, MailImageSource> Images);
