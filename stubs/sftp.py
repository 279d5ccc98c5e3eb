# SFTP server for the SFTP upload, through asyncssh: 127.0.0.1:2222, user export, password export, serving
# /tmp/exportinstacart-ftp as its root. Its host key is made at each start; the fingerprint, in the form that
# FtpHostKeyFingerprint takes, is written to /tmp/exportinstacart-sftp-hostkey.
import asyncio
import asyncssh


class Server(asyncssh.SSHServer):
    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return (username, password) == ('export', 'export')


class Root(asyncssh.SFTPServer):
    def __init__(self, chan):
        super().__init__(chan, chroot=b'/tmp/exportinstacart-ftp')


async def main():
    key = asyncssh.generate_private_key('ssh-ed25519')
    await asyncssh.listen('127.0.0.1', 2222, server_host_keys=[key], server_factory=Server, sftp_factory=Root,
                          reuse_address=True)
    with open('/tmp/exportinstacart-sftp-hostkey', 'w') as f:
        f.write('ssh-ed25519 255 ' + key.get_fingerprint('sha256')[len('SHA256:'):])
    await asyncio.Event().wait()


asyncio.run(main())
