# The commands that made SHAREitSetup.exe (signed) and TestRoot.cer; run here to make them anew.
set -e
w=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 36500 -subj "/CN=ShareitUpdater Test Root" \
  -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
  -keyout "$w/root.key" -out "$w/root.pem"
openssl req -newkey rsa:2048 -nodes -subj "/CN=ShareitUpdater Test Signer" -keyout "$w/signer.key" -out "$w/signer.csr"
printf 'basicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > "$w/ext"
openssl x509 -req -in "$w/signer.csr" -CA "$w/root.pem" -CAkey "$w/root.key" -CAcreateserial -days 36500 \
  -extfile "$w/ext" -out "$w/signer.pem"
mcs -out:"$w/package.exe" Package.cs
osslsigncode sign -certs "$w/signer.pem" -key "$w/signer.key" -h sha256 -in "$w/package.exe" -out SHAREitSetup.exe
openssl x509 -in "$w/root.pem" -outform DER -out TestRoot.cer
rm -r "$w"
