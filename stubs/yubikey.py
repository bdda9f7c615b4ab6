#!/usr/bin/env python3
"""Stand-in for a YubiKey: a virtual PIV card for Debian's vsmartcard-vpcd reader.

It connects to pcscd's vpcd reader and answers only the commands that the Yubico.YubiKey package sends
to find the key, read the certificate in PIV slot 9C and sign with its key (../shared/NOTES.md).
At start it makes an RSA-2048 key and a self-signed certificate for slot 9C. The PIN is 123456, 3 tries.
"""
import argparse, datetime, socket, struct, time
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID

ATR = bytes.fromhex("3BFD1300008131FE158073C021C057597562694B657940")
MANAGEMENT, PIV = bytes.fromhex("A000000527471117"), bytes.fromhex("A000000308")
PIN, TRIES = b"123456", 3
OK = b"\x90\x00"


def tlv(tag, value):
    n = len(value)
    length = bytes([n]) if n < 0x80 else b"\x81" + bytes([n]) if n < 0x100 else b"\x82" + struct.pack(">H", n)
    return bytes([tag]) + length + value


def tlvs(data):
    i = 0
    while i < len(data):
        tag, n, i = data[i], data[i + 1], i + 2
        if n > 0x80:
            n, i = int.from_bytes(data[i:i + n - 0x80], "big"), i + n - 0x80
        yield tag, data[i:i + n]
        i += n


class Card:
    def __init__(self, serial):
        self.key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Virtual YubiKey %d" % serial)])
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(self.key.public_key())
                .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
                .not_valid_after(now + datetime.timedelta(days=365)).sign(self.key, hashes.SHA256()))
        self.cert = cert.public_bytes(serialization.Encoding.DER)
        self.serial, self.tries_left = serial, TRIES
        self.reset()

    def reset(self):
        self.applet, self.verified, self.chain, self.pending = None, False, b"", b""

    def respond(self, apdu):
        cla, ins, p1, p2 = apdu[:4]
        data = apdu[5:5 + apdu[4]] if len(apdu) > 5 else b""
        if cla & 0x10:
            self.chain += data
            return OK
        data, self.chain = self.chain + data, b""
        if ins == 0xC0:
            return self.send(self.pending)
        if ins == 0xA4:
            self.applet, self.verified = data, False
            return b"Virtual YubiKey" + OK if data == MANAGEMENT else OK if data == PIV else b"\x6A\x82"
        if self.applet == MANAGEMENT and ins == 0x1D:
            info = (tlv(0x01, b"\x00\x10") + tlv(0x02, struct.pack(">I", self.serial)) + tlv(0x03, b"\x00\x10")
                    + tlv(0x04, b"\x01") + tlv(0x05, b"\x05\x07\x02"))
            return bytes([len(info)]) + info + OK
        if self.applet != PIV:
            return b"\x6D\x00"
        if ins == 0xF7:
            return self.metadata(p2)
        if ins == 0xCB and data == bytes.fromhex("5C035FC10A"):
            return self.send(tlv(0x53, tlv(0x70, self.cert) + tlv(0x71, b"\x00") + b"\xFE\x00"))
        if ins == 0x20 and p2 == 0x80:
            return self.verify(data)
        if ins == 0x87 and p2 == 0x9C:
            return self.sign(data)
        return b"\x6D\x00"

    def metadata(self, slot):
        if slot == 0x9B:
            return bytes.fromhex("01 01 0A 02 02 00 01 05 01 01") + OK
        if slot == 0x80:
            return bytes.fromhex("01 01 FF 02 02 00 00 05 01 00") + tlv(0x06, bytes([TRIES, self.tries_left])) + OK
        if slot == 0x9C:
            numbers = self.key.public_key().public_numbers()
            public = tlv(0x81, numbers.n.to_bytes(256, "big")) + tlv(0x82, numbers.e.to_bytes(3, "big"))
            return self.send(bytes.fromhex("01 01 07 02 02 03 01 03 01 01") + tlv(0x04, public))
        return b"\x6A\x88"

    def verify(self, data):
        if self.tries_left == 0:
            return b"\x69\x83"
        if not data:
            return OK if self.verified else bytes([0x63, 0xC0 | self.tries_left])
        if data.rstrip(b"\xFF") != PIN:
            self.tries_left -= 1
            self.verified = False
            return bytes([0x63, 0xC0 | self.tries_left]) if self.tries_left else b"\x69\x83"
        self.tries_left, self.verified = TRIES, True
        return OK

    def sign(self, data):
        if not self.verified:
            return b"\x69\x82"
        self.verified = False
        message = dict(tlvs(dict(tlvs(data))[0x7C]))[0x81]
        numbers = self.key.private_numbers()
        signature = pow(int.from_bytes(message, "big"), numbers.d, numbers.public_numbers.n).to_bytes(256, "big")
        return self.send(tlv(0x7C, tlv(0x82, signature)))

    def send(self, answer):
        part, self.pending = answer[:256], answer[256:]
        return part + (bytes([0x61, min(len(self.pending), 0xFF)]) if self.pending else OK)


def receive(connection, n):
    data = b""
    while len(data) < n:
        chunk = connection.recv(n - len(data))
        if not chunk:
            raise ConnectionError("reader closed")
        data += chunk
    return data


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=35963, help="vpcd reader port (35964 is the second reader)")
    parser.add_argument("--serial", type=int, default=10000001)
    args = parser.parse_args()
    card = Card(args.serial)
    while True:
        try:
            with socket.create_connection(("localhost", args.port)) as connection:
                while True:
                    message = receive(connection, struct.unpack(">H", receive(connection, 2))[0])
                    if len(message) == 1:
                        if message[0] != 4:
                            card.reset()
                            continue
                        answer = ATR
                    else:
                        answer = card.respond(message)
                    connection.sendall(struct.pack(">H", len(answer)) + answer)
        except OSError:
            time.sleep(1)


if __name__ == "__main__":
    main()
