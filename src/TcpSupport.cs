/*
 * Declares exceptions for a refused or full TCP server admission, and a plain holder for a TCP
 * connection's profile, session name, ticket and server id.
 */
using System;

namespace EllaVan {
    internal sealed class TcpAdmissionRejectedException : InvalidOperationException {
	internal TcpAdmissionRejectedException(string message) : base(message) {}
    }

    internal sealed class TcpServerCapacityFullException : InvalidOperationException {
	internal TcpServerCapacityFullException() : base("서버 연결 정원이 가득 찼습니다.") {}
    }

    internal sealed class TcpConnectMaterial {
	internal string Profile;
	internal string SessionName;
	internal string Ticket;
	internal string ServerId;
    }
}
