// Starts CongoDB, the MongoDB wire-compatible server from @push.rocks/smartmongo, on 127.0.0.1.
// The port comes from the MONGO_PORT setting (default 27017).
import { CongoServer } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';

const port = Number(process.env.MONGO_PORT || 27017);
await new CongoServer({ host: '127.0.0.1', port }).start();
console.log(`CongoDB listening on 127.0.0.1:${port}`);
