/*
 * Contract for writing a client CA certificate's files and deleting them by id.
 */
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface IClientCaCertificateService
{
    Task SaveClientCaCertificateFilesAsync(ClientCaCertificate ca);
    Task DeleteClientCaCertificateFilesAsync(int id);
}
