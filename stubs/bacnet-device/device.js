// Stands in for a BACnet/IP device, which this project does not rebuild: device 1 and one object of
// each type the console names (instance 1), on 127.0.0.1, answering ReadProperty, WriteProperty and
// SubscribeCOV from what it holds. Usage: node device.js [port], 47808 by default.
'use strict';
const {
  default: Bacnet, ObjectType: O, PropertyIdentifier: P, ApplicationTag: T, ErrorClass: C, ErrorCode: E,
  ConfirmedServiceChoice: S, ASN1_ARRAY_ALL,
} = require('@bacnet-js/client');

const port = Number(process.argv[2] || 47808);
const client = new Bacnet({ port, interface: '127.0.0.1', reuseAddr: false });
const objects = new Map();
const subscriptions = [];
const key = (id) => `${id.type}:${id.instance}`;

function add(type, name, presentValue) {
  const id = { type, instance: 1 };
  const props = {
    [P.OBJECT_IDENTIFIER]: [{ type: T.OBJECTIDENTIFIER, value: id }],
    [P.OBJECT_NAME]: [{ type: T.CHARACTER_STRING, value: name }],
    [P.OBJECT_TYPE]: [{ type: T.ENUMERATED, value: type }],
    [P.STATUS_FLAGS]: [{ type: T.BIT_STRING, value: { bitsUsed: 4, value: [0] } }],
  };
  if (presentValue) props[P.PRESENT_VALUE] = [presentValue];
  objects.set(key(id), props);
  return props;
}

const device = add(O.DEVICE, 'Stand-in device');
device[P.VENDOR_NAME] = [{ type: T.CHARACTER_STRING, value: 'Stand-in' }];
// The present value each family starts with, by the first letter of its short name.
const initial = { A: { type: T.REAL, value: 21.5 }, B: { type: T.ENUMERATED, value: 0 }, M: { type: T.UNSIGNED_INTEGER, value: 1 } };
for (const [type, name] of [
  [O.ANALOG_INPUT, 'AI'], [O.ANALOG_OUTPUT, 'AO'], [O.ANALOG_VALUE, 'AV'],
  [O.BINARY_INPUT, 'BI'], [O.BINARY_OUTPUT, 'BO'], [O.BINARY_VALUE, 'BV'],
  [O.MULTI_STATE_INPUT, 'MI'], [O.MULTI_STATE_OUTPUT, 'MO'], [O.MULTI_STATE_VALUE, 'MV'],
]) {
  add(type, `${name} 1`, initial[name[0]]);
}
device[P.OBJECT_LIST] = [...objects.values()].map((props) => props[P.OBJECT_IDENTIFIER][0]);

// The object's properties, or undefined once the request has been answered with UNKNOWN_OBJECT.
function find({ header, invokeId }, service, objectId) {
  const props = objects.get(key(objectId));
  if (!props) client.errorResponse(header.sender, service, invokeId, C.OBJECT, E.UNKNOWN_OBJECT);
  return props;
}

client.on('readProperty', (request) => {
  const { header, invokeId, payload: { objectId, property } } = request;
  const fail = (code) => client.errorResponse(header.sender, S.READ_PROPERTY, invokeId, C.PROPERTY, code);
  const props = find(request, S.READ_PROPERTY, objectId);
  if (!props) return;
  let values = props[property.id];
  if (!values) return fail(E.UNKNOWN_PROPERTY);
  if (property.index !== ASN1_ARRAY_ALL) {
    if (property.id !== P.OBJECT_LIST) return fail(E.PROPERTY_IS_NOT_AN_ARRAY);
    if (property.index > values.length) return fail(E.INVALID_ARRAY_INDEX);
    values = property.index === 0 ? [{ type: T.UNSIGNED_INTEGER, value: values.length }] : [values[property.index - 1]];
  }
  client.readPropertyResponse(header.sender, invokeId, objectId, property, values);
});

client.on('writeProperty', (request) => {
  const { header, invokeId, payload: { objectId, value: { property, value } } } = request;
  const fail = (code) => client.errorResponse(header.sender, S.WRITE_PROPERTY, invokeId, C.PROPERTY, code);
  const props = find(request, S.WRITE_PROPERTY, objectId);
  if (!props) return;
  if (!props[property.id]) return fail(E.UNKNOWN_PROPERTY);
  const inputs = [O.ANALOG_INPUT, O.BINARY_INPUT, O.MULTI_STATE_INPUT];
  if (property.id !== P.PRESENT_VALUE || inputs.includes(objectId.type)) return fail(E.WRITE_ACCESS_DENIED);
  const type = props[P.PRESENT_VALUE][0].type;
  if (value.length !== 1 || value[0].type !== type) return fail(E.INVALID_DATA_TYPE);
  props[P.PRESENT_VALUE] = [{ type, value: value[0].value }];
  client.simpleAckResponse(header.sender, S.WRITE_PROPERTY, invokeId);
  subscriptions.filter((s) => key(s.monitoredObjectId) === key(objectId)).forEach(notify);
});

client.on('subscribeCov', (request) => {
  const { header, invokeId, payload } = request;
  if (!find(request, S.SUBSCRIBE_COV, payload.monitoredObjectId)) return;
  client.simpleAckResponse(header.sender, S.SUBSCRIBE_COV, invokeId);
  const subscription = { ...payload, receiver: header.sender, end: Date.now() + payload.lifetime * 1000 };
  subscriptions.push(subscription);
  setTimeout(() => subscriptions.splice(subscriptions.indexOf(subscription), 1), payload.lifetime * 1000);
  notify(subscription);
});

// Sends the subscriber the object's present value and status flags.
function notify(s) {
  const props = objects.get(key(s.monitoredObjectId));
  const values = [P.PRESENT_VALUE, P.STATUS_FLAGS].filter((id) => props[id]).map((id) => ({ property: { id }, value: props[id] }));
  const remaining = Math.max(0, Math.round((s.end - Date.now()) / 1000));
  if (s.issueConfirmedNotifications) {
    client.confirmedCOVNotification(s.receiver, s.monitoredObjectId, s.subscriberProcessId, 1, remaining, values).catch(() => {});
  } else {
    client.unconfirmedCOVNotification(s.receiver, s.subscriberProcessId, 1, s.monitoredObjectId, remaining, values);
  }
}

client.on('listening', () => console.log(`BACnet/IP stand-in device listening on 127.0.0.1:${port}`));
